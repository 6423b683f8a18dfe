/*
 * Holds one label and value row for the preview details binding. The value is text or, for
 * conversations, a Hyperlink, which is why both sides are typed object.
 */
using System.Windows.Documents;
using System.Windows;

namespace iExplorer
{
    class IEPreviewDetailsBindingItem
    {        
        public IEPreviewDetailsBindingItem(string itemName, string itemValue)
        {
            LeftSide = itemName;
            RightSide = itemValue;
        }

        public object LeftSide { get; set; }
        public object RightSide { get; set; }

        //for Conversations 
        public IEPreviewDetailsBindingItem(string itemName, Hyperlink itemValue)
        {
            LeftSide = itemName;
            RightSide = itemValue;
        }


    }
}
