namespace iExplorer
{
    /// <summary>
    /// Describes a single unit of Media Info data
    /// </summary>
    class MediaTextInfo
    {
        /// <summary>
        /// One label and value row of media details.
        /// </summary>
        public MediaTextInfo(string leftSide, string rightSide)
        {
            this.LeftSide = leftSide;
            this.RightSide = rightSide;
            
        }

        public string LeftSide { get; set; }
        public string RightSide { get; set; }
    }
}
