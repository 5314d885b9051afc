/*
 * Checks FrmMain's splash setup, licence loading and the ToInt extension. Private reaches
 * non-public instance members through reflection, and the other test classes use it as well.
 * Calling, reading or writing a name that does not exist gets null from reflection and so throws
 * NullReferenceException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Barcode.BLL;
using Xunit;

// The forms are made on the test threads, and Mono's Windows Forms take them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Starter.Tests
{
    static class Private
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        public static object Call(object target, string method, params object[] args)
        {
            // When Call is given no extra arguments, params passes an empty array, which matches a
            // parameterless method.
            return target.GetType().GetMethod(method, Flags).Invoke(target, args);
        }

        public static object Get(object target, string field)
        {
            return target.GetType().GetField(field, Flags).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Flags).SetValue(target, value);
        }
    }

    public class StarterTests
    {
        [Fact]
        public void StartOpensTheSplashFromTheProjectResources()
        {
            using (var form = new FrmMain())
            {
                // The splash image from the project resources is 460 by 270 pixels.
                Assert.Equal(new System.Drawing.Size(460, 270), form.BackgroundImage.Size);
                Assert.NotNull(form.Icon);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            }
        }

        [Fact]
        public void LoadLicenceRefusesWithoutLicenceAndReadsCnnDat()
        {
            string cnnPath = AppDomain.CurrentDomain.BaseDirectory + "cnn.dat";
            // cnn.dat is written beside the test binaries, where the form reads it.
            File.WriteAllText(cnnPath, "Server=127.0.0.1;Database=Hesab");
            try
            {
                using (var form = new FrmMain())
                {
                    Private.Call(form, "LoadLicence");
                    // Without a licence file, licencePath stays empty, and the text of cnn.dat
                    // becomes connectionString unchanged.
                    Assert.Equal(string.Empty, Private.Get(form, "licencePath"));
                    Assert.Equal("Server=127.0.0.1;Database=Hesab", Private.Get(form, "connectionString"));
                }
            }
            finally
            {
                // The finally block deletes cnn.dat even when an assertion fails, so no other test
                // sees the file.
                File.Delete(cnnPath);
            }
        }

        [Fact]
        public void ToIntReadsWholeNumbersAndFallsBackToZero()
        {
            // A string of digits parses, but the slashes in 1403/01/01 make it fall back to 0, as
            // does a null receiver.
            Assert.Equal(14030101, "14030101".ToInt());
            Assert.Equal(0, "1403/01/01".ToInt());
            Assert.Equal(0, ((object)null).ToInt());
        }
    }
}
