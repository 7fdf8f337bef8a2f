/*
 * Checks Settings, DocumentSignerConfiguration and IsolatedStorageHelper. The folder test
 * subscribes to Settings' static change events, sets each folder and one unrelated property, and
 * unsubscribes in finally, because static handlers outlive the test. The in-folder handler also
 * reads the property, which shows that the event fires before the new value is stored. The
 * configuration test parses XML text into elements, formats it back and finds elements through a
 * Settings object; the storage test saves values and reads them with a second helper.
 */
using System;
using System.Collections.Generic;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
    public class SettingsTests
    {
        // Job 12: each folder setter raises its event with the new path before storing it.
        [Fact]
        public void FolderSetters_RaiseEvents()
        {
            // The first two arguments become InFolder and OutFolder.
            var settings = new Settings("/in", "/out", "legal", "worker", "boss", "contact");
            var heard = new List<string>();
            // Reads InFolder during the event, so it records the value before the change.
            Settings.InFolderChangedDelegate onIn = p => heard.Add("in:" + p + ":" + settings.InFolder);
            Settings.OutFolderChangedDelegate onOut = p => heard.Add("out:" + p);
            Settings.ForUploadFolderChangedDelegate onUpload = p => heard.Add("upload:" + p);
            Settings.BackupFolderChangedDelegate onBackup = p => heard.Add("backup:" + p);
            Settings.InFolderChanged += onIn;
            Settings.OutFolderChanged += onOut;
            Settings.ForUploadFolderChanged += onUpload;
            Settings.BackupFolderChanged += onBackup;
            try
            {
                settings.InFolder = "/in2";
                settings.OutFolder = "/out2";
                settings.ForUploadFolder = "/up";
                settings.BackupFolder = "/bak";
                // LegalId has no event, so it adds nothing to heard.
                settings.LegalId = "other";
            }
            finally
            {
                Settings.InFolderChanged -= onIn;
                Settings.OutFolderChanged -= onOut;
                Settings.ForUploadFolderChanged -= onUpload;
                Settings.BackupFolderChanged -= onBackup;
            }

            // Exactly one event per folder setter, in order; "in:/in2:/in" shows the handler still
            // saw /in.
            Assert.Equal(new[] { "in:/in2:/in", "out:/out2", "upload:/up", "backup:/bak" }, heard);
            Assert.Equal("/in2", settings.InFolder);
            Assert.Equal("/bak", settings.BackupFolder);
        }

        // Job 12: configuration text parses to elements, formats back, and elements are found by name.
        [Fact]
        public void Configuration_ParseFormatFind()
        {
            const string text = "<Configuration><DeleteXmlFilesConfigurationElement>true</DeleteXmlFilesConfigurationElement>"
                + "<EncodingConfigurationElement>utf-8</EncodingConfigurationElement></Configuration>";
            var configuration = new DocumentSignerConfiguration(text);

            Assert.Equal(2, configuration.Elements.Count);
            // Elements keep document order.
            Assert.Equal("utf-8", configuration.Elements[1].Value);
            // EndsWith allows any text that ToString puts before the root element.
            Assert.EndsWith(text, configuration.ToString());

            var settings = new Settings { Configuration = configuration };
            // Looks up by element name in the Configuration of the given settings.
            Assert.Equal("true", DocumentSignerConfiguration.FindConfigurationElement(
                DocumentSignerConfiguration.DeleteXmlFilesConfigurationElementName, settings).Value);
            // An element that is absent gives null, not an exception.
            Assert.Null(DocumentSignerConfiguration.FindConfigurationElement(
                DocumentSignerConfiguration.ChangeEncodingConfigurationElementName, settings));
            // Empty text gives no elements instead of a parse error.
            Assert.Empty(new DocumentSignerConfiguration("").Elements);
        }

        // Job 12: values saved to isolated storage are read back by a new helper; missing ones give null.
        [Fact]
        public void IsolatedStorage_SaveLoadUpdateGet()
        {
            // One fixed folder, so runs overwrite one file; the values differ in every run.
            string inFolder = "/in/" + Guid.NewGuid().ToString("N");
            // The same three names in the second helper reach the same stored file.
            var helper = new IsolatedStorageHelper("dsapi_tests", "config.xml", "Settings");
            helper.LoadConfiguration();
            helper.UpdateConfigNode(Settings.isostorage_in_folder, "/first");
            // The second update replaces the first value rather than adding a node.
            helper.UpdateConfigNode(Settings.isostorage_in_folder, inFolder);
            helper.UpdateConfigNode(Settings.isostorage_legal_id, "12345");
            // Nothing is stored until SaveConfiguration runs.
            helper.SaveConfiguration();

            var reread = new IsolatedStorageHelper("dsapi_tests", "config.xml", "Settings");
            reread.LoadConfiguration();
            Assert.Equal(inFolder, reread.GetParameter(Settings.isostorage_in_folder));
            Assert.Equal("12345", reread.GetParameter(Settings.isostorage_legal_id));
            // A key that was never set reads as null.
            Assert.Null(reread.GetParameter(Settings.isostorage_timestamp_url));
        }
    }
}
