using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.XPath;
using ObteZo.CommonControls.DatabaseWizard.Dialogs;
using ObteZo.CommonControls.DatabaseWizard.Helpers;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.DatabaseWizard.Views;
using ObteZo.CommonControls.Resources;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Win32;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    /// <summary>
    /// ViewModel for the file selection view of the wizard.
    /// </summary>
    internal class FilesSelectionViewModel : WizardStepViewModel
    {
        #region Fields
        /// <summary>
        /// Fields for storing private variables
        /// </summary>
        private ICommand m_AddFilesCommand;
        private ICommand m_RemoveFilesCommand;
        private bool m_IsWrongSafesetPath;
        private string m_SafesetPath = string.Empty;
        /// <summary>
        /// Holds the first braced token found anywhere in SafesetPath by TryGetXMLMetaDataFromPath.
        /// GetCleanSafesetPath strips it, so it must be refreshed before the path is cleaned.
        /// </summary>
        private string m_MetaDataFileGUID = string.Empty;
        private DbFile m_SelectedFile;
        private bool m_isDatabaseBLOB;
        private string m_databaseBLOBPath;

        #endregion

        #region Construction
        /// <summary>
        /// Default constructor.
        /// </summary>
        private FilesSelectionViewModel()
        {
            //
            // Setup commands
            //
            AddFilesCommand = new DelegateCommand(ExecuteAddFilesCommand);
            RemoveFilesCommand = new DelegateCommand(ExecuteRemoveFilesCommand);

            //
            // Disable back since this is the first step
            //
            IsBackEnabled = false;

            //
            // Initialize collection and add event handler
            //
            Files = new ObservableCollection<DbFile>();
            // Every add, remove or clear re-runs Validate, so Next follows the file list without
            // extra calls.
            Files.CollectionChanged += (s, e) => Validate();

            //
            // Initial validation status
            //
            Validate();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static FilesSelectionViewModel Current
        {
            // Built on first read. The Lazy is created thread-safe, so concurrent first reads
            // share one instance. State outlives a wizard run, which is why Reset exists.
            get { return m_Current.Value; }
        }

        /// <summary>
        /// Observable collection of data files.
        /// </summary>
        public ObservableCollection<DbFile> Files { get; set; }

        /// <summary>
        /// AddFilesCommand command.
        /// </summary>
        public ICommand AddFilesCommand
        {
            get { return m_AddFilesCommand; }
            set
            {
                if (m_AddFilesCommand != value)
                {
                    m_AddFilesCommand = value;
                    RaisePropertyChanged(() => AddFilesCommand);
                }
            }
        }

        /// <summary>
        /// RemoveFilesCommand command.
        /// </summary>
        public ICommand RemoveFilesCommand
        {
            get { return m_RemoveFilesCommand; }
            set
            {
                if (m_RemoveFilesCommand != value)
                {
                    m_RemoveFilesCommand = value;
                    RaisePropertyChanged(() => RemoveFilesCommand);
                }
            }
        }

        /// <summary>
        /// Indicates whether safeset path is wrong.
        /// </summary>
        public bool IsWrongSafesetPath
        {
            get { return m_IsWrongSafesetPath; }
            set
            {
                if (m_IsWrongSafesetPath != value)
                {
                    m_IsWrongSafesetPath = value;
                    RaisePropertyChanged(() => IsWrongSafesetPath);
                }
            }
        }

        /// <summary>
        /// Indicates whether files can be removed.
        /// </summary>
        public bool IsRemoveEnabled
        {
            // Computed, not stored, so the SelectedFile setter must raise its change as well.
            get { return SelectedFile != null; }
        }

        /// <summary>
        /// Safeset path.
        /// </summary>
        public string SafesetPath
        {
            get { return m_SafesetPath; }
            set
            {
                if (m_SafesetPath != value)
                {
                    m_SafesetPath = value;
                    RaisePropertyChanged(() => SafesetPath);
                }
            }
        }

        /// <summary>
        /// Removes every occurrence of the token. For example, "{X}C:\Safesets\Db" with token "{X}"
        /// gives "C:\Safesets\Db". With no token the path is returned unchanged.
        /// </summary>
        private string GetCleanSafesetPath()
        {
            return (m_MetaDataFileGUID != string.Empty) ?
                SafesetPath.Replace(m_MetaDataFileGUID,"") : SafesetPath;
        }

        /// <summary>
        /// Selected file. Used for removing files.
        /// </summary>
        public DbFile SelectedFile
        {
            get { return m_SelectedFile; }
            set
            {
                if (m_SelectedFile != value)
                {
                    m_SelectedFile = value;
                    RaisePropertyChanged(() => SelectedFile);
                    RaisePropertyChanged(() => IsRemoveEnabled);
                }
            }
        }

        /// <summary>
        /// Indicates whether the SQL database has RBS enabled
        /// </summary>
        public bool IsDatabaseBLOB
        {
            get { return m_isDatabaseBLOB; }
            set
            {
                if (m_isDatabaseBLOB != value)
                {
                    m_isDatabaseBLOB = value;
                    RaisePropertyChanged(() => IsDatabaseBLOB);
                    // Next depends on this flag, so validation is repeated on every change.
                    Validate();
                }
            }
        }

        /// <summary>
        /// Path to the RBS file.
        /// </summary>
        public string DatabaseBLOBPath
        {
            get { return m_databaseBLOBPath; }
            set
            {
                if (m_databaseBLOBPath != value)
                {
                    m_databaseBLOBPath = value;
                    RaisePropertyChanged(() => DatabaseBLOBPath);
                    // With BLOB on, an empty path keeps Next disabled.
                    Validate();
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds files to files list. Opens a file dialog to select the actual data files.
        /// </summary>
        private void ExecuteAddFilesCommand()
        {
            //
            // check if the user entered a full path to a database location of a backup job 
            //  in this case we can retrieve the metadata xml and parse it for associated - 
            //  supporting system databases to help the user automatically
            //
            if (TryGetXMLMetaDataFromPath())
                return;

            //
            // Check if SafesetPath exist
            //
            string cleanSafesetPath = GetCleanSafesetPath();
            // An empty path is allowed and opens the dialog in its default folder. Only a
            // non-empty path that is not an existing directory is flagged.
            if( cleanSafesetPath.Length > 0 && !Directory.Exists(cleanSafesetPath))
            {
                IsWrongSafesetPath = true;
                return;
            }

            IsWrongSafesetPath = false;
                                    
            //
            // Create file selection dialog
            //
            var dialog = new OpenFileDialog { Multiselect = true, Filter = (Resources.Messages.DatabaseWizardFiles) };

            if( cleanSafesetPath.Length>0 )
                dialog.InitialDirectory = cleanSafesetPath;

            // The result is ignored. On cancel FileNames is empty, so AddFiles adds nothing.
            dialog.ShowDialog();

            //
            // Add files
            //
            AddFiles(dialog.FileNames);
        }

        /// <summary>
        /// This method perform some check on the user input in the SafeSetPath field..
        /// 
        /// If the user enters some random string this method return false then the caller will try to 
        ///  open a traditional file dialog to look for any SQL files.
        ///  
        /// If the user entered a full path to a database location of a backup job, the metadata XML is picked up
        ///  and parsed for the associated databases.
        ///  This method will prompt to a dialog the user the database in the backup might be eligible for the
        ///  selection or other possible related candidates
        ///  
        ///  if parsing goes OK a database will be automatically added to the candidate list in the view
        /// </summary>
        private bool TryGetXMLMetaDataFromPath()
        {
            // True tells the caller to skip the ordinary file dialog.
            bool justTryToAddfile = false;
            bool mightBePowerServerPath = false;

            // Captures the first {...} anywhere in the text. The next test accepts it only when it
            // begins SafesetPath.
            Regex rx = new Regex(@"(\{[^{}]*\})");//1. Simple Match on the first particular opening and closing curly braces contents
            m_MetaDataFileGUID = rx.Match(SafesetPath).Groups[1].Value;
            if (!string.IsNullOrEmpty(m_MetaDataFileGUID) && SafesetPath.Substring(0, m_MetaDataFileGUID.Length) == m_MetaDataFileGUID) // is a guid like {C76145DA-2ED8-42E8-AEC5-F20B71E848AE}
            {
                mightBePowerServerPath = true;
            }

            if (mightBePowerServerPath == true )
            {
                //
                // Check if SafesetPath is valid
                //
                string cleanSafesetPath = GetCleanSafesetPath();
                // Tested after the token is stripped, since the token is not part of the directory
                // name.
                if (!Directory.Exists(cleanSafesetPath))
                {
                    IsWrongSafesetPath = true;
                    return justTryToAddfile;
                }

                //
                //  if the metadata file exist try to parse if otherwise continue with normal selection
                //

                IsWrongSafesetPath = false;
                // The metadata lives beside the safeset folder. For example, C:\S\Data with token
                // {X} gives C:\S\MetaData\{X}.xml.
                // A drive root has no parent, and so no metadata beside it.
                var parentDir = new DirectoryInfo(cleanSafesetPath).Parent;
                var metaDataFileName = parentDir == null ? null : String.Format("{0}\\MetaData\\{1}.xml", parentDir.FullName, m_MetaDataFileGUID);

                if (!File.Exists(metaDataFileName)) 
                {
                    // No metadata means false, so the caller falls back to the file dialog.
                    return justTryToAddfile;
                }

                var listOfAssociations = GetDatabaseFileAssociationsFromMetaDataFile(metaDataFileName, cleanSafesetPath);

                // An empty list (only system databases, or a swallowed parse error) also falls
                // back to the file dialog.
                if (listOfAssociations.Count > 0) // can be already configured with a smaller selection
                {
                    var databaseSelectionDialog = new DatabaseSelectionDialog(Application.Current.MainWindow, listOfAssociations);
                    databaseSelectionDialog.ShowDialog();

                    // A selection with a null database returns false, so the file dialog opens
                    // next.
                    if (databaseSelectionDialog.SelectionMade)
                    {
                        var selecteAssociation = databaseSelectionDialog.SelectedDatabase;
                        if (selecteAssociation != null)
                        {
                            //just clear and add this selection since user might have browsed 
                            //  other files - workaround for "remove files popping up checkbox"
                            Files.Clear();

                            AddFiles(selecteAssociation.Files.ToArray());
                            // Taken from metadata so Validate demands a BLOB path when needed.
                            IsDatabaseBLOB = selecteAssociation.HasBlobStorage;
                            justTryToAddfile = true;
                        }
                    }
                    else //user cancelled this dialog
                    {
                        // Cancel still returns true, so no second dialog pops up after it.
                        justTryToAddfile = true;
                    }
                }
            }

            return justTryToAddfile;
        }


        /// <summary>
        /// Skips a path whose file name and directory both match an existing entry, ignoring case.
        /// Each Add triggers Validate.
        /// </summary>
        private void AddFiles(string[] files)
        {
            foreach (var path in files)
            {
                var file = new DbFile(path);
                if (Files.Any(f => string.Equals(file.FileName, f.FileName, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(file.Directory, f.Directory, StringComparison.OrdinalIgnoreCase)) == false)
                {
                    Files.Add(file);
                }
            }
        }
        /// <summary>
        /// Lists the non-system databases and their files from the metadata XML. Any exception ends
        /// parsing silently, and associations built before the failure are still returned.
        /// </summary>
        private List<DatabaseFilesAssociation>GetDatabaseFileAssociationsFromMetaDataFile(
            string metaDataFilePath, string safesetPath)
        {
            var allDatabasesAssociations = new List<DatabaseFilesAssociation>();

            try
            {
                //it's xml file, we need to find all database names and witch files they use
                var xPathDoc = new XPathDocument(metaDataFilePath);
                var xDoc = xPathDoc.CreateNavigator();
                // CreateNavigator starts at the document root, so this absolute path and the
                // relative ones below select the same nodes.
                var xPathExpNames = xDoc.Compile("/metadata/objects/object[@type='MSSQLServer']/databases/database/@name");
                var xNodeIterator = xDoc.Select(xPathExpNames);
                List<string> databasesNames = new List<string>();
                while (xNodeIterator.MoveNext())
                {
                    databasesNames.Add(xNodeIterator.Current.Value);
                }

                // exclude master, model, msdb, tempdb - can't be restored 

                foreach (var databaseName in databasesNames)
                {
                    // The four system databases are never offered. The match ignores case under
                    // the current culture.
                    if (! (
                           databaseName.Equals("master", StringComparison.CurrentCultureIgnoreCase) ||
                           databaseName.Equals("model", StringComparison.CurrentCultureIgnoreCase) ||
                           databaseName.Equals("msdb", StringComparison.CurrentCultureIgnoreCase) ||
                           databaseName.Equals("tempdb", StringComparison.CurrentCultureIgnoreCase)
                           ))
                    {
                        var databaseFilesAssociation = new DatabaseFilesAssociation(databaseName);
                        // A name holding an apostrophe is quoted with double quotes instead.
                        var databaseNameLiteral = databaseName.Contains("'") ? "\"" + databaseName + "\"" : "'" + databaseName + "'";

                        // Only files of type 0 or 1 are listed as attachable files.
                        var xPathExpFileNames = xDoc.Compile(String.Format("metadata/objects/object[@type='MSSQLServer']/databases/database[@name={0}]/data-files/data-file[@type='0' or @type='1']", databaseNameLiteral));
                        var xFileNodeIterator = xDoc.Select(xPathExpFileNames);
                        while (xFileNodeIterator.MoveNext())
                        {
                            //include files related to one database
                            //eg  <data-file uuid="" type="0" device-config-file-type="1" path="c" spec="Package for DTS Storage.mdf" qualifier="DTS Storage"/>
                            var pathDiskLetter = xFileNodeIterator.Current.GetAttribute("path", "").Replace(":", ""); //drive letter without the colon
                            var relativePath = xFileNodeIterator.Current.GetAttribute("spec", ""); //"Package for DTS Storage.mdf"
                            databaseFilesAssociation.AddFile(safesetPath + '\\' + pathDiskLetter + '\\' + relativePath.TrimStart('\\'));
                        }


                        var xPathExpBlobFile = xDoc.Compile(String.Format("metadata/objects/object[@type='MSSQLServer']/databases/database[@name={0}]/data-files/data-file[@type='2']", databaseNameLiteral));
                        var xBLOBFileNodeIterator = xDoc.Select(xPathExpBlobFile);
                        // Type 2 entries are not listed. They only set HasBlobStorage.
                        if (xBLOBFileNodeIterator.Count > 0)
                        {
                            databaseFilesAssociation.HasBlobStorage = true;
                        }
                        allDatabasesAssociations.Add(databaseFilesAssociation);
                    }
                }
            }
            catch 
            {
                //never mind exceptions when parsing for the xml
            }

            return allDatabasesAssociations;
        }

        /// <summary>
        /// Removes the selected file from the files list.
        /// </summary>
        private void ExecuteRemoveFilesCommand()
        {
            if (SelectedFile != null)
            {
                Files.Remove(SelectedFile);
            }
        }

        /// <summary>
        /// Verifies that it is valid to continue.
        /// </summary>
        private void Validate()
        {

            // Next needs at least one file, and a non-empty BLOB path when BLOB is on.
            IsNextEnabled = (Files.Count > 0) && (!IsDatabaseBLOB || !string.IsNullOrEmpty(DatabaseBLOBPath));
        }

        /// <summary>
        /// Resets to state to initial state.
        /// </summary>
        public void Reset()
        {
            // The property setters re-run Validate, so after Reset Next is disabled.
            SafesetPath = string.Empty;
            Files.Clear();
            IsDatabaseBLOB = false;
            DatabaseBLOBPath = string.Empty;
        }
        #endregion

        #region Overrides of WizardStepViewModel

        /// <summary>
        /// Continues to next step in the wizard.
        /// </summary>
        protected override void ExecuteNextCommand()
        {
            // ToList hands the model a separate list, so later edits here do not change it.
            DatabaseWizardModel.CurrentDbFiles = Files.ToList();
            DatabaseWizardModel.IsDatabaseBLOB = IsDatabaseBLOB;
            DatabaseWizardModel.DatabaseBLOBPath = RemoveTrailingSlashFromPath(DatabaseBLOBPath);

            WizardWindowViewModel.Current.CurrentView = new ServerConnectionView();
        }
        #endregion

        /// <summary>
        /// This method removes trailing slash from path if exists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string RemoveTrailingSlashFromPath(string path)
        {
            var generatedPath = path;
            try
            {
                // GetDirectoryName is null for a root, so "D:\" keeps its separator while
                // "D:\Blob\" becomes "D:\Blob". Invalid paths throw, and the value is then kept as
                // given. The trimmed text is read from DatabaseBLOBPath, which is what the only
                // caller passes.
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(path)))
                    generatedPath = DatabaseBLOBPath.TrimEnd(Path.DirectorySeparatorChar);
            }
            catch { }
            return generatedPath;
        }

        /// <summary>
        /// Private field for singleton.
        /// </summary>
        private static Lazy<FilesSelectionViewModel> m_Current = new Lazy<FilesSelectionViewModel>(() => new FilesSelectionViewModel(), true);
    }
}
