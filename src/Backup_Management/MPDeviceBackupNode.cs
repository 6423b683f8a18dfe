using System;
using System.Collections.Generic;

namespace iExplorer.Backup_Management
{
    /// <summary>
    /// One node per path component. Folders hold children, files hold the path of the stored file,
    /// and every node in a tree carries its root's domain name.
    /// </summary>
    internal class MPDeviceBackupNode
    {
        private string _domainName;

        private List<MPDeviceBackupNode> _children;

        private bool _isFolder;

        private string _name;

        private string _localPath;

        public MPDeviceBackupNode(string domain, string name, bool folder, string localPath)
        {
            _domainName = domain;
            _name = name;
            _isFolder = folder;
            _localPath = localPath;
            // Only folders get a child list, so Children or AddChild on a file node throws
            // NullReferenceException.
            if (folder) {
                _children = new List<MPDeviceBackupNode>();
            }
        }

        
        // getters/setters
        public string DomainName { get { return _domainName; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the tree through it.
        /// </summary>
        public MPDeviceBackupNode[] Children { get { return _children.ToArray(); } }
        public bool IsFolder { get { return _isFolder; } }
        public string Name { get { return _name; } }
        public string LocalPath { get { return _localPath; } }

        // primary internal interface    
        public void AddChild(MPDeviceBackupNode child) 
        {
            _children.Add(child);      
        }

        /// <summary>
        /// "a/b" and "/a/b" find the same node. String.Split never returns an empty array, so
        /// components[0] always exists.
        /// </summary>
        public MPDeviceBackupNode ChildWithPath(string path) {
            // handle special-case where we're root
            if (path == "/") {
                return this;
            }
            
            // build a list of the components
            List<string> components = new List<string>(path.Split('/'));
            if (components[0] == "") {
                components.RemoveAt(0);     // because path started with '/'
            }

            return _ChildWithPathComps(components);


        }

        // place where we've already created an existing family to match the path (as far
        // as possible), now create each additional component until we reach the point where
        // we attach the path to the local file path
        public void AddFileChildWithPath(string path, string localFilePath) 
        {
            // root is always there, so if we asked for that as the add point, return now
            if (path == "/") {
                return;
            }
            
            // build a list of the components
            List<string> components = new List<string>(path.Split('/'));
            if (components[0] == "") {
                components.RemoveAt(0);     // because path started with '/'
            }

            this._AddChildForParents(components, localFilePath);
        }

        //
        // internal stuff
        // utility method for fetching node with path
        // do NOT call initially unless components starts empty
        //
        // returns nil if un-findable
        // components includes the one we need to search for currently being examined...
        private MPDeviceBackupNode _ChildWithPathComps(List<string>components)
        {

            // if we've examined all the components and not found a match
            // quit now
            if (components.Count == 0)
            {
                return null;
            }

            // pull off the first component and look for a child (if any) that
            // name matches
            string oldRootName = components[0];
            foreach (MPDeviceBackupNode child in _children)
            {
                if (child.Name == oldRootName)
                {
                    // if we've consumed the components, it's a match, otherwise
                    // mangle the number-of-components and recurse
                    if (components.Count == 1)
                    {
                        return child;
                    }

                    // This changes the caller's list, which is fine because ChildWithPath builds a
                    // fresh one for each lookup.
                    components.RemoveAt(0);
                    return child._ChildWithPathComps(components);
                }
            }

            // if we made it this far, we didn't find it on this loop, so fail return
            return null;
        }


        /// <summary>
        /// An existing child is reused whatever its type. For a duplicate record path, the first
        /// node and its local path are kept.
        /// </summary>
        private void _AddChildForParents(List<string> ancestors, string localFilePath)
        {
            // we're going to do this the long way -- basically helper children while we go, if that's possible
            // look at the oldest ancestor, and see if we already have one there if not, create it
            string oldRootName = ancestors[0];
            MPDeviceBackupNode childNode = null;
            foreach (MPDeviceBackupNode child in this._children)
            {
                if (child.Name == oldRootName)
                {
                    childNode = child;
                    break;
                }
            }

            if (childNode == null) 
            {
                // For example, "Library/Prefs/x.plist" makes "Library" and "Prefs" folder nodes
                // and "x.plist" a file node holding localFilePath.
                bool newIsFolder = ancestors.Count > 1;
                {
                    string localPath=null;
                    if (newIsFolder == false) {
                        localPath = localFilePath;
                    }
                    childNode = new MPDeviceBackupNode(this._domainName, oldRootName, newIsFolder, localPath);
                    this._children.Add(childNode);
                }
            }
            if (childNode != null) {
                // while ancestors still has depth, we need to keep adding
                if (ancestors.Count > 1) {
                    ancestors.RemoveAt(0);          // trim off old root
                    childNode._AddChildForParents(ancestors, localFilePath);
                }
            }
        }			// _AddChildForParents


    }
}
