/*
 * Holds the signer's folder paths, identity text fields, timestamp options and a configuration
 * object, and publishes folder changes through static events. Constructors assign fields directly
 * without raising events, so only the four folder property setters notify subscribers. Because the
 * events are static, a handler attached once hears changes from every Settings instance and gets
 * only the new path.
 */
namespace Document.Signer.API {
    public class Settings {

        #region isostorage_settings
        /// <summary>
        /// Named string constants paired with the settings below; being const, their values are
        /// copied into any assembly that references them when it is built, so changing one means
        /// rebuilding those callers.
        /// </summary>
        public const string isostorage_in_folder = "in_folder";
        public const string isostorage_out_folder = "out_folder";
        public const string isostorage_forupload_folder = "forupload_folder";
        public const string isostorage_backup_folder = "backup_folder";
        public const string isostorage_legal_id = "legal_id";
        public const string isostorage_working_person = "working_person";
        public const string isostorage_responsible_person = "responsible_person";
        public const string isostorage_contact_info = "contact_info";
        public const string isostorage_include_timestamp = "include_timestamp";
        public const string isostorage_timestamp_url = "timestamp_url";
        public const string isostorage_open_out_folder = "open_out_folder";
        public const string isostorage_cofiguration_info = "configuration_info";
        #endregion


        #region private members
        private string _inFolder;
        private string _outFolder;
        private string _forUploadFolder;
        private string _backupFolder;
        private string _legalId;
        private string _workingPerson;
        private string _responsiblePerson;
        private string _contactInfo;
        /// <summary>
        /// Default timestamp server address, kept by every constructor except the two that take
        /// timestampUrl; those overwrite it even with null.
        /// </summary>
        private string _timeStampUrl = "http://test-tsa.ca.posta.rs/timestamp";
        /// <summary>
        /// Both flags start false: timestamping is set only by the last two parameterised
        /// constructors, output-folder opening only by the longest one.
        /// </summary>
        private bool _doTimeStamp = false;
        private bool _doOpenOutputFolder = false;
        private DocumentSignerConfiguration _configuration = null;
        #endregion


        #region Events
        public delegate void InFolderChangedDelegate(string path);
        public delegate void OutFolderChangedDelegate(string path);
        public delegate void ForUploadFolderChangedDelegate(string path);
        public delegate void BackupFolderChangedDelegate(string path);

        /// <summary>
        /// Subscribers are shared across all instances and stay attached until removed, so a
        /// handler cannot tell which Settings object raised the change.
        /// </summary>
        public static event Settings.InFolderChangedDelegate InFolderChanged;
        public static event Settings.OutFolderChangedDelegate OutFolderChanged;
        public static event Settings.ForUploadFolderChangedDelegate ForUploadFolderChanged;
        public static event Settings.BackupFolderChangedDelegate BackupFolderChanged;

        /// <summary>
        /// The null check is needed because an event with no subscribers is null, and invoking it
        /// would throw NullReferenceException.
        /// </summary>
        private static void OnInFolderChanged(string path) {
            if(InFolderChanged != null) {
                InFolderChanged(path);
            }
        }
        private static void OnOutFolderChanged(string path) {
            if(OutFolderChanged != null) {
                OutFolderChanged(path);
            }
        }
        private static void OnForUploadFolderChanged(string path) {
            if(ForUploadFolderChanged != null) {
                ForUploadFolderChanged(path);
            }
        }
        private static void OnBackupFolderChanged(string path) {
            if(BackupFolderChanged != null) {
                BackupFolderChanged(path);
            }
        }
        #endregion


        #region Constructors
        /// <summary>
        /// Leaves ForUploadFolder and BackupFolder null, timestamping off with the default URL,
        /// output-folder opening off and Configuration null.
        /// </summary>
        public Settings(string inFolder, string outFolder, string legalId, string workingPerson, string responsiblePerson, string contactInfo) {
            _inFolder = inFolder;
            _outFolder = outFolder;
            _forUploadFolder = null;
            _backupFolder = null;
            _legalId = legalId;
            _workingPerson = workingPerson;
            _responsiblePerson = responsiblePerson;
            _contactInfo = contactInfo;
        }

        public Settings(string inFolder, string outFolder, string forUploadFolder, string legalId, string workingPerson, string responsiblePerson, string contactInfo) {
            _inFolder = inFolder;
            _outFolder = outFolder;
            _forUploadFolder = forUploadFolder;
            _backupFolder = null;
            _legalId = legalId;
            _workingPerson = workingPerson;
            _responsiblePerson = responsiblePerson;
            _contactInfo = contactInfo;
        }

        /// <summary>
        /// timestampUrl replaces the default unconditionally, so passing null gives a null
        /// TimeStampServerUrl even when includeTimestamp is true.
        /// </summary>
        public Settings(string inFolder, string outFolder, string forUploadFolder, string legalId, string workingPerson, string responsiblePerson, string contactInfo,
            bool includeTimestamp, string timestampUrl) {
            _inFolder = inFolder;
            _outFolder = outFolder;
            _forUploadFolder = forUploadFolder;
            _backupFolder = null;
            _legalId = legalId;
            _workingPerson = workingPerson;
            _responsiblePerson = responsiblePerson;
            _contactInfo = contactInfo;
            _doTimeStamp = includeTimestamp;
            _timeStampUrl = timestampUrl;
        }

        /// <summary>
        /// The only constructor that sets BackupFolder, OpenOutputFolder and Configuration; the
        /// others leave them null or false.
        /// </summary>
        public Settings(string inFolder, string outFolder, string forUploadFolder, string backupFolder, string legalId, string workingPerson, string responsiblePerson, string contactInfo,
            bool includeTimestamp, string timestampUrl, bool openOutFolder, DocumentSignerConfiguration configuration) {
            _inFolder = inFolder;
            _outFolder = outFolder;
            _forUploadFolder = forUploadFolder;
            _backupFolder = backupFolder;
            _legalId = legalId;
            _workingPerson = workingPerson;
            _responsiblePerson = responsiblePerson;
            _contactInfo = contactInfo;
            _doTimeStamp = includeTimestamp;
            _timeStampUrl = timestampUrl;
            _doOpenOutputFolder = openOutFolder;
            _configuration = configuration;
        }

        /// <summary>
        /// Nulls every reference field but keeps the field initializers' values: new Settings()
        /// gives IncludeTimeStamp false, OpenOutputFolder false and the default timestamp URL.
        /// </summary>
        public Settings() {
            _inFolder = null;
            _outFolder = null;
            _forUploadFolder = null;
            _backupFolder = null;
            _legalId = null;
            _workingPerson = null;
            _responsiblePerson = null;
            _contactInfo = null;
            _configuration = null;
        }
        #endregion


        #region Properties
        public string InFolder {
            get { return _inFolder; }
            // The event fires before the field is stored, so a handler reading InFolder sees the
            // old path while its argument holds the new one; if a handler throws, the new value is
            // never stored.
            set {
                OnInFolderChanged(value);
                _inFolder = value;
            }
        }

        public string OutFolder {
            get { return _outFolder; }
            // Same order as InFolder: notify, then store; the event fires even when the value is
            // unchanged, since nothing compares them.
            set {
                OnOutFolderChanged(value);
                _outFolder = value;
            }
        }

        public string ForUploadFolder {
            get { return _forUploadFolder; }
            set {
                OnForUploadFolderChanged(value);
                _forUploadFolder = value;
            }
        }

        public string BackupFolder {
            get { return _backupFolder; }
            set {
                OnBackupFolderChanged(value);
                _backupFolder = value;
            }
        }

        /// <summary>
        /// Identity and contact values are stored as given, with no check for null or empty text.
        /// </summary>
        public string LegalId {
            get { return _legalId; }
            set { _legalId = value; }
        }

        public string WorkingPerson {
            get { return _workingPerson; }
            set { _workingPerson = value; }
        }

        public string ResponsiblePerson {
            get { return _responsiblePerson; }
            set { _responsiblePerson = value; }
        }

        public string ContactInfo {
            get { return _contactInfo; }
            set { _contactInfo = value; }
        }

        public string TimeStampServerUrl {
            get { return _timeStampUrl; }
            set { _timeStampUrl = value; }
        }

        public bool IncludeTimeStamp {
            get { return _doTimeStamp; }
            set { _doTimeStamp = value; }
        }

        public bool OpenOutputFolder {
            get { return _doOpenOutputFolder; }
            set { _doOpenOutputFolder = value; }
        }

        /// <summary>
        /// May be null; only the longest constructor and this setter assign it.
        /// </summary>
        public DocumentSignerConfiguration Configuration {
            get { return _configuration; }
            set { _configuration = value; }
        }
        #endregion

    }
}
