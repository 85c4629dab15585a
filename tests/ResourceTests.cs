/*
 * Checks that the assembly's compiled WPF resources hold three images and that the tray icon file
 * sits in the output folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using Xunit;

namespace SMTPBulkMailer.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void ImagesAndTrayIconAreThere()
        {
            List<string> names = new List<string>();

            // WPF stores compiled resources in one stream named for the assembly plus
            // .g.resources, keyed by lowercase relative paths.
            using (Stream stream = typeof(Common).Assembly.GetManifestResourceStream("SMTPBulkMailer.g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    names.Add((string)entry.Key);
                }
            }

            Assert.Contains("images/cross.png", names);
            Assert.Contains("images/check.png", names);
            Assert.Contains("images/email.png", names);

            // Loaded as the MainWindow constructor loads the tray icon from the output folder.
            using (System.Drawing.Icon icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icons", "sbm.ico")))
            {
                // Constructing the Icon throws if Icons/sbm.ico was not copied to the output
                // folder.
                Assert.Equal(16, icon.Width);
            }
        }
    }
}
