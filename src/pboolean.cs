namespace iExplorer
{
    /// <summary>
    /// A plist &lt;true/&gt; or &lt;false/&gt;.
    /// </summary>
    internal class pboolean
    {
        public bool Value;
    }
}
