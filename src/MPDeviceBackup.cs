using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using iExplorer.Backup_Management;
using iExplorer.mbdbdump;
using MPCrashReporter;

namespace iExplorer
{
    /// <summary>
    /// One instance per backup folder is kept in g_backups. It reads the backup's Manifest.plist and
    /// mbdb records into per-domain node trees, and can run the backup tool while it reports
    /// progress from file timestamps.
    /// </summary>
    internal class MPDeviceBackup
    {
         private string _deviceID;

        private string _deviceName;

        private DateTime _lastBackupDate;

        private string _phoneNumber;

        private bool _isPhoneType;

        private bool _hasCheckedIfPhoneType;

        private string _productType;

        private string _productVersion;

        private string _error;

        private string _savedParsedShortDisplayName;

        private BackupProcessStatus _backupProcessStatus;

        private string _backupStatusText;

        private Process _backupProcess;

        private int _backupProcessLastModifyCount;

        private DateTime _backupProcessLastModifyDateTime;

        private Timer _fileModTimer;

        /// <summary>
        /// Created lazily by whichever lookup runs first. Entries are only ever added, so
        /// an instance lives as long as the process.
        /// </summary>
        private static List<MPDeviceBackup> g_backups;

        // indicates the state of the current backup process (if any).  Changes may occur on background threads.

        // Reads or changes to the _backupProcessStatus variable must be performed under lock(this); only exception is on class construction
        private enum BackupProcessStatus { NotStarted, Running, Ended };

        public enum DeviceBackupState
        {
            NoneOrICloud,
            EncryptedOrDamaged,
            Exists,
            ConfirmedNone,
            ConfirmedICloud,
            ConfirmedEncrypted,
            ConfirmedDamaged
        }

        // Access the singleton for the backup
        // deviceID must be a 40-character hex string (Apple dev ID)
        public static MPDeviceBackup GetBackup(string deviceID)
        {
            // The same instance is returned for the same ID, so state parsed by one caller is seen
            // by every other caller.
            return BackupWithDeviceID(deviceID);

        }
        
        // Access the singleton for the backup at the specified path
        public static MPDeviceBackup GetBackupWithPath(string fullPath)
        {
            // The path won't typically match the device ID anyway (why should it?  Who am I to question Apple?)
            // so we are going to final scan the backups we have knowledge of to see if we already know about this path 
        
            MPDeviceBackup backup = null;

            if (g_backups == null)
            {
                g_backups = new List<MPDeviceBackup>();
            }
            foreach (MPDeviceBackup loopBackup in g_backups)
            {
                // This is an exact, case-sensitive string match. The same folder given with
                // different case or a trailing separator produces a second instance.
                if (loopBackup._fullPath == fullPath)
                {
                    backup = loopBackup;
                    break;
                }
            }

            // if we didn't find it, we can try creating one from the path
            if (backup == null)
            {
                // Only folders whose last component starts with 40 hex-like characters get an
                // instance. Otherwise null is returned and nothing is cached.
                string deviceIDFromPath = DeviceIDFromFullPath(fullPath);

                if (deviceIDFromPath != null)
                {
                    backup = new MPDeviceBackup(deviceIDFromPath);

                    backup._basePath = Path.GetDirectoryName(fullPath);
                    backup._fullPath = fullPath;

                    // The folder's write time stands in for the backup date until a parse reads
                    // the manifest's own date.
                    backup._lastBackupDate = Directory.GetLastWriteTime(fullPath);

                    // The new instance is cached too, so a later GetBackup with this ID returns
                    // it when this is the ID's folder in the default location.
                    g_backups.Add(backup);
                }
            }
            return backup;

        }

        /// <summary>
        /// Accepts ASCII digits and letters of either case. An empty string returns true, because
        /// the loop never runs.
        /// </summary>
        public static bool IsHexString(string str)
        {
            int strLen = str.Length;

            for (int i = 0; i < strLen; i++) {
                char ch = str[i];

                if (ch >= '0' && ch <= '9') continue;
                if (ch >= 'a' && ch <= 'z') continue;
                if (ch >= 'A' && ch <= 'Z') continue;

                return false;
            }
            return true;
        }

        // parses the full path to figure out what the device ID might be

        // fullPath is in the form "/Users/user.name/Library/Application support/MobileSync/Backup/<deviceID>"
        // where deviceID must be a 40-character hex string
        public static string DeviceIDFromFullPath(string fullPath)
        {
            // the base path is always the end of the path
            string pathLastComponent = Path.GetFileName(fullPath);

            // base paths are ether a 40-character devID
            // or a 40 character devID followed by other data (i.e., the backup timestamp)
            if (pathLastComponent.Length == 40) {
                // Exactly 40 characters is a bare device-ID folder.
                if (IsHexString(pathLastComponent)) {
                    return pathLastComponent;
                }
            }
            else if (pathLastComponent.Length > 40) { 
                // grab the first 40 chars and see if it's valid
                string possibleDevice = pathLastComponent.Substring(0, 40);
                // A longer name contributes its first 40 characters, e.g. "<40 hex chars>-extra"
                // yields the 40 hex chars. Shorter names, and a path ending in a separator (file
                // name ""), fall through to null.
                if (IsHexString(possibleDevice)) {
                    return possibleDevice;
                }
            }
            return null;
        }

        // Return the paths of backup folders that contain a devID that is 40 hex digits, followed
        // by a valid backup manifest.

        // If basePath is nil, the system default is used
        
        public static string[] GetValidBackupPaths(string basePath = null)
        {
            // Returns an empty array, never null, when nothing qualifies.
            List<string> result = new List<string>();

            // determine base path if needed
            if (basePath == null) {
                // This is the same default location as DefaultBasePath.
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                basePath = Path.Combine(basePath, @"Apple Computer\MobileSync\Backup");
            }

            // if the basePath directory doesn't exist, there are no backups
            if (!Directory.Exists(basePath)) {
                return result.ToArray();
            }

            // loop thru all directories.   For those that have an ID we're happy with and
            // that have a valid manifest, we'll say we are good
            foreach(string directoryPath in Directory.GetDirectories(basePath)) {
                // Directory.GetDirectories already returns paths prefixed with basePath. For an
                // absolute basePath, directoryPath is rooted, so Path.Combine returns it unchanged.
                string fullPath = Path.Combine(basePath, directoryPath);
                if (DeviceIDFromFullPath(fullPath) != null)
                {
                    // does it have a menifest?
                    string manifestPath = Path.Combine(fullPath, @"Manifest.plist");
                    // Only the existence of Manifest.plist is checked; its contents are not read
                    // here.
                    if (File.Exists(manifestPath))
                    {
                        result.Add(fullPath);
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// This looks only in the default location, for the folder this backup was found at (named
        /// DeviceID for GetBackup). A backup under another base path reports NoneOrICloud.
        /// </summary>
        public DeviceBackupState DoesiTunesBackupExist()
        {
            // get the backup root path
            string BackupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            BackupDirectory = Path.Combine(BackupDirectory, @"Apple Computer\MobileSync\Backup");

            // now make it the backup /deviceID
            BackupDirectory = Path.Combine(BackupDirectory, Path.GetFileName(_fullPath));

            // if the directory doesn't exist, no backup exists
            if (!Directory.Exists(BackupDirectory))
            {
                // A missing folder cannot tell "never backed up" apart from "backed up elsewhere",
                // hence the combined state.
                return DeviceBackupState.NoneOrICloud;
            }

            // it does exist, but might be damaged
            // will we see a menifest (it ought to exist)
            string manifestPath = Path.Combine(BackupDirectory, @"Manifest.plist");
            if (File.Exists(manifestPath))
            {
                // for encrypted, there won't be very much to the main directory
                if (IsEncrypted == true)
                {
                    // IsEncrypted reflects only a manifest already read by ParseBasicManifestInfo.
                    // Before that it is false, so this returns Exists.
                    return DeviceBackupState.EncryptedOrDamaged;
                }
                else
                {
                    return DeviceBackupState.Exists;
                }
            }
            else {
                // otherwise, they have a damaged backup -- we can't read from it
                // treat treat this exactly the same as an encrypted backup?
                return DeviceBackupState.EncryptedOrDamaged;        // folder with no manifest, treat as encrypted
            }
        }

        // return the default backup root path
        public static string DefaultBasePath
        {
            get
            {
                string BasePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                BasePath = Path.Combine(BasePath, @"Apple Computer\MobileSync\Backup");
                return BasePath;
            }

        }

        // time-consuming, so be warned we could spend quite a lot of time in here
        // just reads manifest if the backup directories aren't found
        public void ParseNow(string basePath)
        {
            // A call made while a parse or backup is in progress returns at once without parsing.
            if (_gettingInfo) {
                return;
            }
            _gettingInfo = true;

            // The result is discarded. Check IsParsed or the device fields to see whether anything
            // was read.
            try {
                _ = _ParseAtBasePath(basePath);
            }
            finally {
                _gettingInfo = false;
            }
        }

        // Very time-consuming, so be warned we could spend quite a lot of time in here
        //
        // This will fire off an AppleBackup operation, then parse the output
        private void BackupAndParseNow(string basePath)
        {
            if (_gettingInfo) {
                return;
            }
            _gettingInfo = true;

            // _DoBackupAtBasePath returns true or throws, so the parse only runs after the tool
            // has exited. basePath is not used by the backup step itself.
            try {
                _ = _DoBackupAtBasePath(basePath);
                _ = _ParseAtBasePath(basePath);
            }
            finally {
                _gettingInfo = false;
            }
        }

        // Asynchronous, so you have to provide a delegate to report results.  The caller WILL 
        // get a callback, possibly on a different thread.
        //
        // Errors are reported through the delegate, as well.  Either they succeed, in which
        // case the domain roots and node info will be in your backup; or the fail and you get
        // an error reported on the delegate
        public void ParseAsync(string basePath, MPDeviceBackupDelegate del)
        {
            // If work is already in progress, this returns without ever calling del.
            if (_gettingInfo) {
                return;
            }
            _gettingInfo = true;

            // Only one delegate is held. The _gettingInfo guard keeps a second call from replacing
            // it mid-run.
            _completionDelegate = del;
            // _gettingInfo is cleared by the background thread, just before it calls the delegate.
            _BeginBackground(basePath, false);
        }

        // perform both the backup from iTunes and the parse
        public void BackupAndParseAsync(string basePath, MPDeviceBackupDelegate del)
        {
            if (_gettingInfo) {
                return;
            }
            _gettingInfo = true;

            _completionDelegate = del;
            _BeginBackground(basePath, true);
        }

        
        // returns true if the full backup has been parsed.  Generally this
        // will only prevent the display of stuff like the final path component
        public bool IsParsed
        {
            get { return _finishedParse; }
        }

        // return the device's ID
        public string DeviceID
        {
            get { return _deviceID; }
        }
        
        // If the backup has been parsed, and parsing did not fail, return the user-set
        // device name used for iTunes syncs (usually the name of the phone itself, but iTunes
        // lets you set any ol' name for this purpose.
        //
        // Note that this is NOT the name of the Unix device.  This is a setting read from
        // the device itself
        public string DeviceName
        {
            get { return _deviceName; }
        }

        // If the backup has been parsed, and parsing did not fail, the date/time of the backup 
        // (i.e., when "sync" was performed.
        public DateTime LastBackupDate
        {
            get { return _lastBackupDate; }
        }

        // If the backup has been parsed, and parsing did not fail, the phone number; may
        // be nil for some phones.  Note that no processing is done to the phone number --
        // it's returned in raw form (which may or may not make sense to the user
        public string PhoneNumber
        {
            get {
                return _phoneNumber;
                
            }
        }

        // if this is a phone backup type (phone having being found)
        public bool IsPhoneType
        {
            get {
                // The answer is computed once and cached. If it is first read before a full parse,
                // later parse results do not change it.
                if (_hasCheckedIfPhoneType == false)
                {
                    // ensure we're all parsed if we haven't been yet
                    _ = this.ShortDisplayName;

                    // then check to see if this is a phone
                    if ((_phoneNumber != null) && (_phoneNumber.Length > 0))
                    {
                        _isPhoneType = true;
                    }
                    else if ((_productType != null) && (_productType.ToLower().Contains("phone")))
                    {
                        _isPhoneType = true;
                    }
                    _hasCheckedIfPhoneType = true;
                }
                return _isPhoneType;
            }
        }

        // If the backup has been parsed, and parsing did not fail, the product type; may
        // be nil for some phones.
        public string ProductType
        {
            get { return _productType; }
        }


        // If the backup has been parsed, and parsing did not fail, the product version (iOS version); may
        // be nil for some phones.
        public string ProductVersion
        {
            get { return _productVersion; }
        }


        // If there was an error during parsing, this is non-nil
        public string ErrorMessage
        {
            get { return _error; }
        }

        public bool IsEncrypted
        {
            get { 
                // _isEncrypted starts as false and is only ever set to true, so .Value does not
                // throw.
                return _isEncrypted.Value;
            }
        }

        // return string names of all child nodes
        // array will be nil if the path doesn't exist or doesn't specify a folder (i.e., your
        // path has a file in it someplace where folders are expected).  You can't use this function
        // to discover the full names if files -- only folders
        public string[] ItemChildren(string path, string domain)
        {
            MPDeviceBackupNode domainRootNode=null;

            // find the domain root node by searching
            foreach(MPDeviceBackupNode rootChild in _domainRoots) 
            {
                if (rootChild.DomainName == domain) {
                    domainRootNode = rootChild;
                    break;
                }
            }
            if (domainRootNode == null)
            {
                return null;
            }

            // find the node we care about
            MPDeviceBackupNode node = domainRootNode.ChildWithPath(path);
            if (node == null)
            {
                return null;
            }
            
            // verify it's a folder
            if (node.IsFolder == false)
            {
                return null;
            }

            // at which point we can ask it for children, and return their names
            MPDeviceBackupNode[] children = node.Children;
            if (children == null)
            {
                return null;
            }

            // Names come back in insertion order, which is the order the records appeared in the
            // backup database.
            List<string> childNames = new List<string>(children.Length);
            foreach (MPDeviceBackupNode child in children)
            {
                childNames.Add(child.Name);
            }
            return childNames.ToArray();
        }
        
        // Get a node by path and figure out if it's a folder or not
        public bool IsItemFolder(string path, string domain)
        {
            MPDeviceBackupNode domainRootNode = null;

            // find the domain root node by searching
            foreach(MPDeviceBackupNode rootChild in _domainRoots) 
            {
                if (rootChild.DomainName == domain) {
                    domainRootNode = rootChild;
                    break;
                }
            }
            if (domainRootNode == null)
            {
                return false;
            }

            // find the node we care about
            MPDeviceBackupNode node = domainRootNode.ChildWithPath(path);
            if (node == null)
            {
                return false;
            }

            // False is also returned for an unknown domain or path, so false does not prove a file
            // exists.
            return node.IsFolder;
        }

        // Get the local path to the file (i.e., the /00/00/asdller).   If path points to a folder,
        // you will get null
        public string ItemLocalPath(string path, string domain)
        {
            // Folder nodes are built with a null local path, so a folder path returns null. A
            // file's path is the device folder joined with the record's key.
            MPDeviceBackupNode domainRootNode = null;

            // find the domain root node by searching
            foreach(MPDeviceBackupNode rootChild in _domainRoots) 
            {
                if (rootChild.DomainName == domain) {
                    domainRootNode = rootChild;
                    break;
                }
            }
            if (domainRootNode == null)
            {
                return null;
            }

            // find the node we care about
            MPDeviceBackupNode node = domainRootNode.ChildWithPath(path);
            if (node == null)
            {
                return null;
            }

            // return the local path to the file.  There should always be one, because we don't create nodes
            // when parsing the bd file — only when we find an existing file
            return node.LocalPath;
        }

        // Returns an array of the domain names we know about (AppDomain-all, HomeDomain, etc.)
	    public string[] DomainNames()
        {
            // Before a parse this is empty. After a parse it follows the CompareDomainRoots order.
            List<string>    result = new List<string>(_domainRoots.Count);

            foreach(MPDeviceBackupNode node in _domainRoots)
            {
                result.Add(node.DomainName);
            }
            return result.ToArray();
        }

        // Returns the root node for the given domain, or null if no such domain exists
	    public MPDeviceBackupNode DomainRootNode(string domainName)
        {
            // Domain names are unique in the list, because GetDomainRootNode reuses an existing
            // root before creating one.
            foreach(MPDeviceBackupNode node in _domainRoots)
            {
                if ((node.DomainName == domainName)) {
                    return node;
                }
            }
            return null;
        }


        //
        //  internal methods
        //


        private void ParseBasicManifestInfo()
        {
            // Fills _phoneNumber, _productType, _isEncrypted and the cached display name. The
            // device name only goes into the cache, not into _deviceName. Any exception caches "",
            // so ShortDisplayName will not retry and falls back to the device ID.
            try 
            {
                string deviceName=null, phoneNumber= null, productType=null;

                // figure out the device name based on the device folder
                string manifestFilePath = Path.Combine(_fullPath, "Manifest.plist");
               
                // use binary plist to handle encoding for us so we don't have to worry
                // about the string being UTF8 or whatever
                BinaryPlist plist = new BinaryPlist();
                // For an instance made by GetBackup, _fullPath is the ID's default folder. If it
                // holds no manifest yet, Load throws and the catch caches "".
                plist.Load(manifestFilePath);
                string plistString = plist.GetXMLString();

                StringReader reader = new StringReader(plistString);
                xdict manifestPlist = xdict.open(reader);
                if (manifestPlist == null) {
                    // fail silently
                }
                else
                {

                    Dictionary<string, object> manifestDict = manifestPlist.toDictionary();

                    foreach (KeyValuePair<string, object> entry in manifestDict) 
                    {
                        if (entry.Key == "Lockdown")
                        {
                            // If Lockdown is not a dict, the cast throws InvalidCastException,
                            // which the catch below absorbs.
                            dict lockdown = (dict)entry.Value;

                            string[] keys = lockdown.key;
                            object[] values = lockdown.Items;

                            // key and Items are read as parallel arrays, so index i in both
                            // belongs to the same entry.
                            for (int i = 0; i < keys.Length; i++)
                            {
                                string key = keys[i];
                                switch (key) {
                                        
                                    case "Device Name":
                                    case "DeviceName":
                                        deviceName = values[i].ToString();
                                        break;
                                    case "Phone Number":
                                    case "PhoneNumber":
                                        phoneNumber = values[i].ToString();
                                        _phoneNumber = phoneNumber;
                                        break;
                                    case "Last Backup Date":
                                    case "LastBackupDate":
                                        // ignore this for now (i.e., leave certain fields unset)
                                        _ = values[i].ToString();
                                        break;
                                    case "Product Type":
                                    case "ProductType":
                                        productType = values[i].ToString();
                                        _productType = productType;
                                        break;
                                    case "Product Version":
                                    case "ProductVersion":
                                        // ignore this for now (i.e., leave certain fields unset)
                                        _ = values[i].ToString();
                                        break;
                                    default:
                                        // skip it, because it isn't one of the things we track
                                        break;
                                }
                            }
                        }
                        else if (entry.Key == "IsEncrypted")
                        {
                            // Only a true value is recorded. An absent key or a false value keeps
                            // the current value, which starts as false.
                            pboolean isEncryptedValue = entry.Value as pboolean;
                            if ((isEncryptedValue != null) && (isEncryptedValue.Value == true)){
                                _isEncrypted = true;
                            }
                        }
                    }       // foreach key

                    //cache a an answer so we don't have to re-do all this work each time the string format gets used
                    // (usually during sorts and updates to lists
                    if (deviceName != null) {
                        // Priority is device name, then phone number, then product type plus ID.
                        // This mirrors ShortDisplayName.
                        _savedParsedShortDisplayName = deviceName;
                    }
                    else if (phoneNumber != null) {
                        _savedParsedShortDisplayName = phoneNumber;
                    }
                    else if (productType != null)
                    {
                        string computedname = productType;
                        int comma = computedname.IndexOf(',');
                        // IndexOf returns -1 or a valid index, so only the presence of a comma
                        // matters. For example, "Xyz4,1" becomes "Xyz4", and a type with no comma
                        // is kept whole.
                        if (comma >= 0 && comma < computedname.Length) {
                            computedname = computedname.Substring(0, comma);
                        }

                        // derived
                        _savedParsedShortDisplayName = computedname + " " + _deviceID;
                    }
                    else {
                        // "" means "tried and found nothing". ShortDisplayName treats null as "not
                        // tried yet".
                        _savedParsedShortDisplayName = "";
                    }
                }
            }
            catch (Exception exc) 
            {
                // The exception is only written to the console; nothing is reported to the caller.
                Console.Out.WriteLine("Agh exception: {0}", exc);
                _savedParsedShortDisplayName = "";
            }

        }		// ParseBasicManifestInfo


        // the best name for us to use when displaying devices to the user (phone
        // number, device name (iTunes sync), or combination of product type
        // and Device ID
        public string ShortDisplayName
        {
            // Fields set by a full parse take priority over the cached result of the lighter
            // manifest read.
            get {
                if (_deviceName != null) {
                    return _deviceName;
                }
                else if (_phoneNumber != null) {
                    return this._phoneNumber;
                }
                else if (_productType != null) {
                    string computedname = _productType;
                    int comma = computedname.IndexOf(',');
                    if (comma >= 0 && comma < computedname.Length) {
                        computedname = computedname.Substring(0, comma);
                    }

                    // derived
                    return computedname + " " + _deviceID;
                }
                else {
                    if (_savedParsedShortDisplayName == null) {
                        // The manifest is read at most once per instance, because the cache is
                        // never reset to null.
                        ParseBasicManifestInfo();
                    }

                    // and the check to see if is available for use
                    if ((_savedParsedShortDisplayName != null) && (_savedParsedShortDisplayName != "")) {
                        return _savedParsedShortDisplayName;
                    }
                
                    // The device ID is the last resort, so this getter does not return null when
                    // _deviceID is set.
                    return _deviceID;
                }
           }

        }


        //
        //  initialization
        //


        private MPDeviceBackup(string deviceID)
        {
            // The constructor is private, so instances only come from the two lookups and are
            // always cached. The empty root list makes queries before a parse return null or empty
            // arrays instead of throwing.
            _deviceID = deviceID;
            _domainRoots = new List<MPDeviceBackupNode>();
        }

        // Access the singleton for the backup
        private static MPDeviceBackup BackupWithDeviceID(string deviceID)
        {
            MPDeviceBackup  backup = null;

            if (g_backups == null)
            {
                g_backups = new List<MPDeviceBackup>();
            }
            foreach (MPDeviceBackup testBackup in g_backups) 
            {
                // This is an exact, case-sensitive match against the ID's default folder.
                if (testBackup._fullPath == Path.Combine(DefaultBasePath, deviceID)) {
                    backup = testBackup;
                    break;
                }
            }

            if (backup == null) 
            {

                backup = new MPDeviceBackup(deviceID);

                // save the time we first noticed we're loading this
                string BackupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                BackupDirectory = Path.Combine(BackupDirectory, @"Apple Computer\MobileSync\Backup");
                BackupDirectory = Path.Combine(BackupDirectory, deviceID);
                backup._fullPath = BackupDirectory;

                // we actuall won't know this yet if it's a new backup, but we can do this to save work if it's already there
                if (Directory.Exists(BackupDirectory)) {
                    // If the folder is missing, _lastBackupDate stays at DateTime.MinValue until a
                    // parse.
                    backup._lastBackupDate = Directory.GetLastWriteTime(BackupDirectory);
                }

                g_backups.Add(backup);
            }

            return backup;
        }



        // helpers

        private MPDeviceBackupNode GetDomainRootNode(string domainName, List<MPDeviceBackupNode> domainRoots)
        {
            // The new root is a folder named "/" with no local path. It is appended to the list
            // passed in, which is a working list and not _domainRoots.
            MPDeviceBackupNode retVal = null;

            foreach (MPDeviceBackupNode child in domainRoots) 
            {
                if (child.DomainName == domainName) {
                    retVal = child;
                    break;
                }
            }
            if (retVal == null) 
            {
                retVal = new MPDeviceBackupNode(domainName, "/", true, null);
                domainRoots.Add(retVal);
            }
            return retVal;
        }

        //
        // do it, and don't return until it's completed
        // each Backup File has (1) a path component for where the backup was when it was SAVED FROM
        //  THE DEVICE (i.e., where not here where we're assuming you're going to navigate to where
        //  it came from).   This is MBFileRecord.Path and the servicedDomain/path
        // (2) Each file has an individual key value that Apple uses (MBFileRecord.Key) which
        //  maps to a file on disk.
        // Even if a file is movned on a backup (as we do with some), we keep the family component up-to
        // date 
        private bool _ParseAtBasePath(string basePath)
        {
            // find the device-based path
            string devicePath = Path.Combine(basePath, Path.GetFileName(_fullPath));

            // find the database in that path and read it
            mbdb.MBFileRecord[] records = mbdb.ReadBackup(devicePath, false,  false);
            // The database is read from basePath joined with the backup folder's name, so basePath must be the
            // folder that contains the device folder. A null result means nothing was read, and no
            // field is changed.
            if (records == null)
            {
                return false;
            }

            // build up the array of domain roots as we go.  We don't know the domains ahead of
            // time, and so don't want to pre-generate them — we instead build them as we discover new
            // files
            List<MPDeviceBackupNode> domainRoots = new List<MPDeviceBackupNode>();

            // walk the file list
            foreach (mbdb.MBFileRecord record in records)
            {
                // record.key names the stored file directly inside the device folder. Records whose
                // file is absent get no node.
                string LocalFilePath = Path.Combine(devicePath, record.key);

                // If the file doesn't exist, we're going to skip internally (no records for files
                // that aren't really there.   But -- we specified NOT to do this in the read, so the
                // mbf parse dump shows you what the records show, but the nodes in our domain tree
                // will only be for files that actually exist on disk.  Check to see if this file is
                // there, before we create the node that points to it

                if (File.Exists(LocalFilePath))
                {
                    // first determine the domain name and related
                    MPDeviceBackupNode domainRootNode = this.GetDomainRootNode(record.Domain, domainRoots);

                    // then build up the tree, adding a file node at the correct point in the tree
                    domainRootNode.AddFileChildWithPath(record.Path, LocalFilePath);

                }       // file doesn't exist on disk
            }           // each file in the backup
     
            // sort the roots
            domainRoots.Sort(CompareDomainRoots);


            // all done, so stash away what we did 
            {

                // grab the manifest too, so we can get the device name (which is just whatever iTunes named
                // the sync process expressed as text)
                string deviceName = null;
                string phoneNumber = null;
                string lastBackupDateString = null;
                string productType = null;
                string productVersion = null;

                // we already know the folder name (Device ID); let's also discover the friendlier name
                string manifestFilePath = Path.Combine(devicePath, "Manifest.plist");
               
                // use binary plist to handle encoding for us so we don't have to worry
                // about the string being UTF8 or whatever
                BinaryPlist plist = new BinaryPlist();
                // Load is outside the try below, so an exception here leaves this method instead
                // of returning false.
                plist.Load(manifestFilePath);
                
                // get it
                string plistString = null;
                {
                    // use binary plist to handle encoding for us so we don't have to worry
                    // about the string being UTF8 or whatever
                    try {
                        // Returning here discards the tree just built and leaves every field as it
                        // was.
                        plistString = plist.GetXMLString();
                    }
                    catch (Exception) {
                        // fail silently
                        return false;
                    }
                    StringReader reader = new StringReader(plistString);
                    xdict manifestPlist = xdict.open(reader);

                    // An unreadable manifest still lets the tree be stored, and the method returns
                    // true with the device fields unchanged.
                    if (manifestPlist == null) {
                        // fail silently
                    }
                    else
                    {

                        Dictionary<string, object> manifestDict = manifestPlist.toDictionary();

                        foreach (KeyValuePair<string, object> entry in manifestDict) 
                        {
                            if (entry.Key == "Lockdown")
                            {
                                dict lockdown = (dict)entry.Value;

                                string[] keys = lockdown.key;
                                object[] values = lockdown.Items;

                                for (int i = 0; i < keys.Length; i++)
                                {
                                    string key = keys[i];
                                    switch (key) {
                                        
                                        case "Device Name":
                                        case "DeviceName":
                                            deviceName = values[i].ToString();
                                            break;
                                        case "Phone Number":
                                        case "PhoneNumber":
                                            phoneNumber = values[i].ToString();
                                            break;
                                        case "Last Backup Date":
                                        case "LastBackupDate":
                                            lastBackupDateString = values[i].ToString();
                                            break;
                                        case "Product Type":
                                        case "ProductType":
                                            productType = values[i].ToString();
                                            break;
                                        case "Product Version":
                                        case "ProductVersion":
                                            productVersion = values[i].ToString();
                                            break;
                                        default:
                                            // skip it, because it isn't one of the things we track
                                            break;
                                    }
                                }
                            }
                        }       // foreach key
                    }

                    // Only values present in this manifest overwrite earlier ones. Missing keys
                    // keep whatever a previous read set.
                    if (deviceName != null) {
                        _deviceName = deviceName;
                    }
                    if (phoneNumber != null) {
                        _phoneNumber = phoneNumber;
                    }
                    if (productType != null) {
                        _productType = productType;
                    }
                    if (productVersion != null) {
                        _productVersion = productVersion;
                    }
                    if (lastBackupDateString != null)
                    {
                        // DateTime.Parse follows the current culture and throws FormatException on
                        // text it cannot read. Nothing in this method catches that.
                        _lastBackupDate = DateTime.Parse(lastBackupDateString);
                    }
                }

                // finally...
                _fullPath = devicePath;
                // The tree is built and sorted in a local list and assigned here in one step, so
                // _domainRoots never holds a half-built tree.
                _domainRoots = domainRoots;
                _finishedParse = true;

                // return with any luck
                return true;
            
            }       // beginning when manifest could be read
        }

        // perform a backup of this device into the specified path
        // throws an exception if the backup fails for any reason
        private bool _DoBackupAtBasePath(string basePath)
        {
            // Remember, quote path components in case they are broken up by spaces
            // base path is /Users/<user>/Library/Apple Computer/MobileSync/Backup/
            // AppleMobileSync normally writes backups to
            //  /Users/<user>/Library/Apple Computer/MobileSync/Backup.   In theory,
            // maybe, you can specify a different path, 

            // AppleMobileBackup is generally at Program Files/Common Files/Apple/Mobile Device Support/AppleMobileBackup.exe
            string backupToolSubPath = @"Apple\Mobile Device Support\AppleMobileBackup.exe";
            // Probe order is common files (x86), common files, program files (x86), then program
            // files. If none exist, the last candidate is kept, and Process.Start throws into the
            // catch below.
            string backupToolPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), backupToolSubPath);
            if (!File.Exists(backupToolPath)) {
                backupToolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), backupToolSubPath);
                if (!File.Exists(backupToolPath)) {
                    backupToolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), backupToolSubPath);
                    if (!File.Exists(backupToolPath)) {
                        backupToolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), backupToolSubPath);
                        if (!File.Exists(backupToolPath)) {
                            LogViewer.LogEvent("While performing backup, AppleMobileBackup could not be found");
                        }
                    }
                }
            }

            try
            {
                // quote the device ID so it can only ever be a single argument
                string safeDeviceID = (_deviceID ?? "").Replace("\"", "").TrimEnd('\\');
                // The same device ID is passed as both target and source.
                string args = string.Format("--backup --target \"{0}\" --source \"{0}\"", safeDeviceID);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = backupToolPath;
                startInfo.Arguments = args;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                _backupProcessStatus = BackupProcessStatus.NotStarted;

                // The text is kept in a field because every later removal passes this same string.
                _backupStatusText = "Starting backup...";
                IEBusyStatusManager.AddBusyStatusMessage(_backupStatusText);

                // find out when the most recent file in this folder was modified so we can measure progress
                FindMostRecentFileModified();

                // and start doing the thing
                _backupProcess = Process.Start(startInfo);
                _backupProcess.ErrorDataReceived += new DataReceivedEventHandler(ErrorReceivedEventHandler);
                _backupProcess.OutputDataReceived += new DataReceivedEventHandler(DataReceivedEventHandler);
                _backupProcess.Exited += new EventHandler(ExitEventHandler);
                // read (and drop) the tool's output, so it never blocks on a full pipe
                _backupProcess.BeginOutputReadLine();
                _backupProcess.BeginErrorReadLine();

                // turn on a progress timer
                _fileModTimer = new Timer(2500);
                // System.Timers.Timer raises Elapsed on thread-pool threads, hence the locks in
                // the progress and end handlers.
                _fileModTimer.Elapsed += new ElapsedEventHandler(TimerUpdateFile);
                _fileModTimer.Start();

                // this can throw
                _backupProcess.WaitForExit();
                // HandleProcessEnd checks for Ended under the lock, so only the first of this call
                // and the Exited handler does any work.
                HandleProcessEnd();     // in case the exit event didn't fire, we'll adjust manually

                return true;
            }
            catch (Exception exc)
            {
                LogViewer.LogEvent("Backup error -- " + exc.ToString());
                // The status ends (so the progress timer stops) and the busy message goes, as at
                // the end of a backup.
                lock (this) {
                    _backupProcessStatus = BackupProcessStatus.Ended;
                }
                IEBusyStatusManager.RemoveBusyStatusMessage(_backupStatusText);
                _backupStatusText = null;
                // Callers see only this generic message; the details go to the log.
                throw new Exception("Device backup failed.");
            }
        }

        /// <summary>
        /// Tool output is not used; progress is measured from file timestamps instead.
        /// </summary>
        public void ErrorReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {

        }

        public void ExitEventHandler(object sender, EventArgs e)
        {
            HandleProcessEnd();
        }

        /// <summary>
        /// Tool output is not used; progress is measured from file timestamps instead.
        /// </summary>
        public void DataReceivedEventHandler(object sender, DataReceivedEventArgs e)
        {

        }

        // to measure progress on a backup, we use the names of files in the directory; we need to know
        // how many have most recently been modified so we can tell (a) when a backup is in progress
        // vs not in progress and (b) how many files are being updated
        private void FindMostRecentFileModified()
        {
            // get the base path for iTunes backups folder
            string devicePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            devicePath = Path.Combine(devicePath, @"Apple Computer\MobileSync\Backup");

            // append the deviceID as the final path component
            devicePath = Path.Combine(devicePath, DeviceID);

            // initialize a default stop point -- any file in there will be 
            // on or after this
            _backupProcessLastModifyDateTime = DateTime.MinValue;
            // DateTime.MinValue as the baseline means every file counts as updated when the folder
            // is missing or empty.
            _backupProcessLastModifyCount = 0;

            if (Directory.Exists(devicePath)) {

                // For the moment we don't actually care about number of files behind the most
                // recently updated one. In theory we could perform some sort of estimate of remaining
                // time later, once we know the capacity of the phone
                DateTime testDate;

                // Only the top level of the device folder is scanned, using UTC write times.
                string[] dirContents = Directory.EnumerateFiles(devicePath).ToArray();
                foreach (string filePath in dirContents) {
                    testDate = File.GetLastWriteTimeUtc(filePath);

                    if (testDate > _backupProcessLastModifyDateTime) {
                        _backupProcessLastModifyDateTime = testDate;
                    }
                }
            }
        }

        // see how many files are now considered updated vs our initial report
        // ran off the startup when a backup is actually starting (so we have a base for comparison)
        private void UpdateFileModifyProgress()
        {
            try
            {
                // get the base path for iTunes backups folder
                string devicePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                devicePath = Path.Combine(devicePath, @"Apple Computer\MobileSync\Backup");

                // append the deviceID as the final path component
                devicePath = Path.Combine(devicePath, DeviceID);

                // the snapshot directory is where the action is when an incremental update is going on
                devicePath = Path.Combine(devicePath, "Snapshot");
                // Files are counted in the Snapshot subfolder, but compared against the baseline
                // taken from the device folder itself.
                int numFilesUpdated;

                // just in case; unlikely to ever happen
                if (Directory.Exists(devicePath)) {
                    numFilesUpdated = 0;

                    // count how many are now more recent than our initial guess.  None will
                    // get MORE recent than that, so they are the "recent" ones
                    string[] dirContents = Directory.EnumerateFiles(devicePath).ToArray();
                    foreach (string filePath in dirContents) {

                        DateTime testDate = File.GetLastWriteTimeUtc(filePath);
                        if (testDate > _backupProcessLastModifyDateTime) {
                            numFilesUpdated++;
                        }
                    }

                    // see if more files have been updated, then the UI needs to report
                    if (numFilesUpdated > _backupProcessLastModifyCount)
                    {
                        _backupProcessLastModifyCount = numFilesUpdated;
                        lock (this)
                        {
                            // Checked under the lock so a tick that races with HandleProcessEnd
                            // cannot re-add a message that was just removed.
                            if (_backupProcessStatus != BackupProcessStatus.Ended)
                            {
                                // the only transition out of the stopped mode is to indicate that
                                // NOW is when we detect a backup is running
                                _backupProcessStatus = BackupProcessStatus.Running;

                                IEBusyStatusManager.RemoveBusyStatusMessage(_backupStatusText);
                                _backupStatusText = "Updating backup, please wait:  " + numFilesUpdated + " files updated";
                                IEBusyStatusManager.AddBusyStatusMessage(_backupStatusText);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // A failed scan is logged and skipped; the next tick tries again.
                LogViewer.LogException(exc);
            }
        }        // UpdateFileModifyProgress

        // timer callback for elapsed time on the file updates folder
        private void TimerUpdateFile(object sender, ElapsedEventArgs e)
        {
            // only process the item if the process is still running; 
            // may need to do a sync here
            bool processRunning = true;

            lock (this) 
            {
                // The status is read under the lock, as its declaration requires.
                if (_backupProcessStatus == BackupProcessStatus.Ended) {
                    processRunning = false;
                }
            }

            if (processRunning) {
                UpdateFileModifyProgress();
            }
            else {
                // shut down the timer since nobody's using it anymore
                _fileModTimer.Stop();
                // A new delegate built from the same instance and method compares equal, so this
                // detaches the original handler.
                _fileModTimer.Elapsed -= new ElapsedEventHandler(TimerUpdateFile);
                _fileModTimer = null;
            }


        }


        /// <summary>
        /// May run on the Exited event's thread or on the thread that waited for the tool. The lock
        /// and the Ended check make the second call do nothing.
        /// </summary>
        private void HandleProcessEnd()
        {
            // message the end
            lock(this) {
                if (_backupProcessStatus != BackupProcessStatus.Ended) {
                    _backupProcessStatus = BackupProcessStatus.Ended;
                
                    // The message is removed before the text is cleared, because removal needs the
                    // same string.
                    IEBusyStatusManager.RemoveBusyStatusMessage(_backupStatusText);
                    _backupStatusText = null;

                    _backupProcess.ErrorDataReceived -= new DataReceivedEventHandler(ErrorReceivedEventHandler);
                    _backupProcess.OutputDataReceived -= new DataReceivedEventHandler(DataReceivedEventHandler);
                    _backupProcess.Exited -= new EventHandler(ExitEventHandler);
                    _backupProcess.Dispose();
                    _backupProcess = null;
                }
            }


        }

        //
        // with background thread
        //
        private void _BeginBackground(string basePath, bool doBackup)
        {
            // remember the basepath for later
            _basePath = basePath;

            // kick off a background sync
            System.Threading.Thread thread;
            // The thread is a foreground thread, as IsBackground defaults to false, so the process
            // stays alive until the work finishes.
            if (doBackup)
            {
                thread = new System.Threading.Thread(_BackgroundBackupAndParse);
            }
            else
            {
                thread = new System.Threading.Thread(_BackgroundParse);
            }
            thread.Name = "BackupsParseThread";
            thread.Start();
        }


        // the actual process running in the background
        private void _BackgroundParse()
        {
            // this probably will never need to sync, since we're already parsed but we'll not assume that for now.
            string syncMessage = "Loading backup data.  Please wait.";

            // use a non-thread-safe status bar message so the user knows what we're doing
            IEBusyStatusManager.AddBusyStatusMessage(syncMessage);

            // immediately load the backups and obtain their info
            // (even if using an external URL to the disk, we still support the same layout, but we behave a bit differently
            // when we specifically find backups by looking at the disk
            bool result = false;
            try
            {
                result = _ParseAtBasePath(_basePath);
            }
            catch (Exception)
            {
                // e.g. a manifest that can't be loaded; reported below as an error
            }

            // ready to go, clear both the busy status and the download-in-process so future
            // calls to devices will work
            _gettingInfo = false;
            IEBusyStatusManager.RemoveBusyStatusMessage("Loading Backup Database...");

            // _gettingInfo is already cleared, so the delegate may start another parse from inside
            // its callback.
            if (result)
            {
                // This runs on the background thread, so UI work in the delegate has to be
                // marshalled to the UI thread.
                _completionDelegate.OnBackupCompleted(this);
            }
            else
            {
                _error = "Some error parsing backup";
                _completionDelegate.OnBackupError(this);
            }

            IEBusyStatusManager.RemoveBusyStatusMessage(syncMessage);

        }

        // the actual process running in the background
        private void _BackgroundBackupAndParse()
        {
            // this probably will never need to sync, since we're already parsed but we'll not assume that for now.
            string syncMessage = "Loading backup data.  Please wait.";

            // use a non-thread-safe status bar message so the user knows what we're doing
            IEBusyStatusManager.AddBusyStatusMessage(syncMessage);

            // immediately load the backups and obtain their info
            // (even if using an external URL to the disk, we still support the same layout, but we behave a bit differently
            // when we specifically find backups by looking at the disk
            bool backupResult = false;
            try
            {
                backupResult = _DoBackupAtBasePath(_basePath);
            }
            catch (Exception)
            {
                // already logged; a failed backup (e.g. no backup tool) is reported below as an error
            }
            bool parseResult = true;
            if (backupResult) // only parse once the backup has succeeded
            {
                try
                {
                    parseResult = _ParseAtBasePath(_basePath);
                }
                catch (Exception)
                {
                    parseResult = false;
                }
            }

            // ready to go, clear both the busy status and the download-in-process so future
            // calls to devices will work
            _gettingInfo = false;

            IEBusyStatusManager.RemoveBusyStatusMessage("Loading Backup Database...");
            if (backupResult && (parseResult != false))
            {
                _completionDelegate.OnBackupCompleted(this);
            }
            else
            {
                // parseResult starts as true, so false here can only mean the parse itself failed.
                if (parseResult == false) {
                    _error = "Some error parsing backup";
                }
                else {
                    _error = "Some error during backup process";
                }
                _completionDelegate.OnBackupError(this);
            }

            IEBusyStatusManager.RemoveBusyStatusMessage(syncMessage);

        }

        // puts app domains at the end of the list and otherwise compares them by name
        private static int CompareDomainRoots(MPDeviceBackupNode left, MPDeviceBackupNode right)
        {
            string lhsDomain=left.DomainName;
            string rhsDomain=right.DomainName;

            // This is a case-sensitive substring test. For example, "HomeDomain" and "MediaDomain"
            // sort by name, and any "AppDomain-..." root sorts after both.
            bool lhsIsAppDomain = lhsDomain.Contains("AppDomain");
            bool rhsIsAppDomain = rhsDomain.Contains("AppDomain");

            if (lhsIsAppDomain && (rhsIsAppDomain == false))
            {
                return +1;
            }
            else if ((lhsIsAppDomain == false) && (rhsIsAppDomain == true))
            {
                return -1;
            }
            else
            {
                return String.Compare(lhsDomain, rhsDomain);
            }

        }

        //
        // properties
        //
        private string _basePath;
        private List<MPDeviceBackupNode> _domainRoots ;
        private MPDeviceBackupDelegate _completionDelegate;
        private bool _gettingInfo = false;
        private bool _finishedParse = false;
        /// <summary>
        /// Nullable, but only false and true are ever assigned in this class.
        /// </summary>
        private bool? _isEncrypted = false;     // if not set, guess, since older manifest don't set it

        /// <summary>
        /// Set by GetBackup and GetBackupWithPath and overwritten by every successful parse.
        /// </summary>
        public string _fullPath;
    }
}
