using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using EDCSender;
using edcPlugins;
using Facebook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace snsFacebookPlugin.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does, against the Facebook stand-in: run under
    /// stubs/facebook-site/run and xvfb-run.
    /// </summary>
    public class UploaderTests : IDisposable
    {
        /// <summary>
        /// The sender key where the plug-in keeps its access token: Init keeps a token stored here
        /// that the site knows and empties one it does not.
        /// </summary>
        private const string Key = "boot.save.facebook.token";

        // Mono's browser reaches no address, so the test takes the ones the plug-in sends it to.
        private class Probe : snsFacebookUploader
        {
            /// <summary>
            /// The plug-in's sign-in dialog address, reachable here because Probe derives from the
            /// uploader.
            /// </summary>
            public const string Dialog = facebookAccessURL;
            public string Address;

            protected override void NavigateTo(string sUrl)
            {
                // Set on the calling thread before the base class posts the navigation to the UI
                // thread, so a call from a pool thread shows up even though Mono's browser loads
                // nothing.
                Address = sUrl;
                base.NavigateTo(sUrl);
            }
        }

        private readonly Form m_form = new Form();
        private readonly WebBrowser m_browser = new WebBrowser();
        private readonly CEDCSender m_send = new CEDCSender();
        private readonly Probe m_plugin = new Probe();
        /// <summary>
        /// Kept so Dispose can restore the real console after the capture.
        /// </summary>
        private readonly TextWriter m_stdout = Console.Out;
        /// <summary>
        /// Collects the stub host's "host: key = value" and "host error" lines that the assertions
        /// search.
        /// </summary>
        private readonly StringWriter m_output = new StringWriter();
        private readonly string m_sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public UploaderTests()
        {
            m_form.Controls.Add(m_browser);
            // Showing the form creates the window handles that the BeginInvoke calls in NavigateTo
            // need.
            m_form.Show();
            Directory.CreateDirectory(m_sDir);
            // Console.SetOut is process-wide, which is why the assembly attribute above runs the
            // tests one at a time.
            Console.SetOut(m_output);
        }

        public void Dispose()
        {
            Console.SetOut(m_stdout);
            m_form.Dispose();
            Directory.Delete(m_sDir, true);
        }

        private void WaitFor(Func<bool> done)
        {
            // At most 300 rounds of 50 ms, about 15 seconds; DoEvents runs the calls posted to the
            // UI thread, and the assertion after the loop fails if the condition never held.
            for (int i = 0; i < 300 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        private object Stored(string sKey)
        {
            // Stays null when the key is absent, because Read then returns S_FALSE without setting
            // it.
            object value = null;
            m_send.Read(sKey, ref value, IntPtr.Zero);
            return value;
        }

        private void Store(object value)
        {
            m_send.Write(Key, ref value);
        }

        // The stand-in's sign-in dialog at the plug-in's own dialog address answers with the
        // redirect that carries a new token.
        private static string SignIn()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Probe.Dialog);
            // The test needs the Location header itself, the address a browser would reach after
            // the dialog, so the redirect must not be followed.
            request.AllowAutoRedirect = false;
            using (WebResponse response = request.GetResponse())
            {
                return response.Headers["Location"];
            }
        }

        private static string TokenOf(string sRedirect)
        {
            return sRedirect.Split('=', '&')[1];
        }

        private static JSONObject Album(string sToken)
        {
            // Single throws unless the token's user has exactly one album, so this also checks
            // that the plug-in made only one.
            return new FacebookAPI(sToken).Get("/me/albums").Dictionary["data"].Array.Single();
        }

        private string[] Images(int nCount)
        {
            // For nCount 2 this gives 0.png and 1.png in the test's folder.
            string[] files = Enumerable.Range(0, nCount).Select(i => Path.Combine(m_sDir, i + ".png")).ToArray();
            foreach (string sFile in files)
                m_plugin.GetSNSIcon().Save(sFile, ImageFormat.Png);
            return files;
        }

        private void Init(Probe plugin, string[] files)
        {
            plugin.Init(m_browser, m_send, new ErrorHandler(), files, "");
            // Init returns before the plug-in has chosen its first page, so the test waits for
            // that navigation.
            WaitFor(() => plugin.Address != null);
        }

        // Init with no stored token, then the dialog's redirect and the album page, as a browser
        // would reach them. Returns the token.
        private string LogIn(string[] files)
        {
            Init(m_plugin, files);
            // With no token stored, the first page must be the sign-in dialog.
            Assert.Equal(Probe.Dialog, m_plugin.Address);
            string sRedirect = SignIn();
            m_plugin.ProcessAutorizedURL(sRedirect);
            // The redirect sends the plug-in to its album's link, and passing that link back, as
            // the browser would report it, is what turns upload on.
            m_plugin.ProcessAutorizedURL(m_plugin.Address);
            return TokenOf(sRedirect);
        }

        [Fact]
        public void NameDescriptionAndIcon()
        {
            Assert.Equal("Facebook", m_plugin.GetSNSName());
            Assert.Equal("Upload image to Facebook social network.", m_plugin.GetSNSDescription());
            Assert.Equal(new Size(16, 16), m_plugin.GetSNSIcon().Size);
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // Under zh-CN the name comes back empty; the finally block restores the culture for
            // the following tests.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            try
            {
                Assert.Equal(string.Empty, m_plugin.GetSNSName());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void InitKeepsAKnownStoredTokenAndResetsAnUnknownOne()
        {
            string sToken = TokenOf(SignIn());
            Store(sToken);
            Init(m_plugin, Images(1));
            Assert.Equal("https://www.facebook.com/profile.php?sk=photos", m_plugin.Address);
            Assert.Equal(sToken, Stored(Key));

            Probe other = new Probe();
            // A token the site does not know sends a new plug-in to the dialog and clears the
            // stored value to an empty string.
            Store("unknown");
            Init(other, Images(1));
            Assert.Equal(Probe.Dialog, other.Address);
            Assert.Equal(string.Empty, Stored(Key));
        }

        [Fact]
        public void RedirectSavesTheTokenAndMakesTheDefaultAlbum()
        {
            Init(m_plugin, Images(1));
            string sRedirect = SignIn();
            m_plugin.ProcessAutorizedURL(sRedirect);
            Assert.Equal(TokenOf(sRedirect), Stored(Key));
            JSONObject album = Album(TokenOf(sRedirect));
            Assert.Equal("Easy Document Creator Photos.", album.Dictionary["name"].String);
            // After saving the token the plug-in opens the new album's link.
            Assert.Equal(album.Dictionary["link"].String, m_plugin.Address);
        }

        [Fact]
        public void OnlyTheUsersOwnAlbumEnablesUpload()
        {
            FacebookAPI other = new FacebookAPI(TokenOf(SignIn()));
            // An album made under a token from a separate sign-in: reaching its link must leave
            // upload off, while the plug-in's own album link turns it on.
            other.Post("/me/albums", new System.Collections.Generic.Dictionary<string, string> { { "name", "Other" } });
            string sOtherLink = other.Get("/me/albums").Dictionary["data"].Array[0].Dictionary["link"].String;
            Init(m_plugin, Images(1));
            m_plugin.ProcessAutorizedURL(SignIn());
            string sLink = m_plugin.Address;
            m_plugin.ProcessAutorizedURL(sOtherLink);
            Assert.False(m_plugin.IsUploadAvailable());
            m_plugin.ProcessAutorizedURL(sLink);
            Assert.True(m_plugin.IsUploadAvailable());
        }

        [Fact]
        public void UploadRunSendsEveryFileWithProgress()
        {
            string sToken = LogIn(Images(2));
            Assert.True(m_plugin.StartUpload());
            // A base.scale of 100 ends the run; the value is compared as a uint, so a boxed int
            // 100 would not match.
            WaitFor(() => 100u.Equals(Stored("base.scale")));
            Assert.Equal("2", Album(sToken).Dictionary["count"].String);
            // After the first of two files the progress is 1 of 2, written as 50.
            Assert.Contains("base.scale = 50", m_output.ToString());
            Assert.DoesNotContain("error", m_output.ToString());
        }

        [Fact]
        public void CancelStopsTheRunAfterTheCurrentFile()
        {
            string sToken = LogIn(Images(4));
            m_plugin.StartUpload();
            // Cancelling right after the first file is sent stops the run before the next one, so
            // the album of four ends with one photo.
            m_plugin.CancelUpload(false);
            WaitFor(() => 100u.Equals(Stored("base.scale")));
            Assert.Equal("1", Album(sToken).Dictionary["count"].String);
        }

        [Fact]
        public void LogoutResetsTheTokenAndSigningInAgainEnablesUpload()
        {
            LogIn(Images(1));
            // Any address containing "logout" counts as a logout.
            m_plugin.ProcessAutorizedURL("https://www.facebook.com/logout.php?next=x");
            Assert.Equal(string.Empty, Stored(Key));
            Assert.False(m_plugin.IsUploadAvailable());
            // The address after the logout is passed on as the browser would reach it, before a
            // new sign-in and album page turn upload back on.
            m_plugin.ProcessAutorizedURL("https://www.facebook.com/ai.php?aed=x");
            m_plugin.ProcessAutorizedURL(SignIn());
            m_plugin.ProcessAutorizedURL(m_plugin.Address);
            Assert.True(m_plugin.IsUploadAvailable());
        }

        [Fact]
        public void GraphErrorsReachTheErrorHandler()
        {
            LogIn(Images(1));
            // An unknown token: Graph refuses the album list with an OAuthException, code 108.
            m_plugin.ProcessAutorizedURL("http://www.quavilor.com/edc#access_token=unknown&expires_in=0");
            Assert.Contains("host error code: 108", m_output.ToString());
            // The photo post is refused too, and its message ends the run.
            m_plugin.StartUpload();
            WaitFor(() => 100u.Equals(Stored("base.scale")));
            Assert.Contains("host error: Invalid OAuth access token.", m_output.ToString());
        }

        [Fact]
        public void NetworkChecksFailForANameThatDoesNotResolve()
        {
            // Names under .invalid never resolve, so both checks end in their catch blocks and
            // return false.
            Assert.False(HttpAPILayer.IsConnectionAvailable("no-such-host.invalid"));
            Assert.False(HttpAPILayer.IsConnectionAccessible("no-such-host.invalid"));
        }

        [Fact]
        public void AFileThatCannotBeReadIsReportedAndNotSent()
        {
            string sMissing = Path.Combine(m_sDir, "missing.png");
            Probe other = new Probe();
            Init(other, new[] { sMissing });
            // ReadAllBytes throws for the missing path; UploadImage reports that to the error
            // handler and returns false, so no sign-in is needed here.
            Assert.False(other.StartUpload());
            Assert.Contains("host error: Could not find file", m_output.ToString());
            // One after a sent file ends the run there.
            string sToken = LogIn(new[] { Images(1)[0], sMissing });
            m_plugin.StartUpload();
            WaitFor(() => 100u.Equals(Stored("base.scale")));
            Assert.Equal("1", Album(sToken).Dictionary["count"].String);
        }
    }
}
