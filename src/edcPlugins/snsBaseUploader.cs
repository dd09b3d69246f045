using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using EDCSender;

namespace edcPlugins
{
    /// <summary>
    /// Base of the uploaders: keeps what the host hands to Init, reads the files and runs the
    /// upload through uploadImageImpl, one file at a time from m_sFiles.
    /// </summary>
    public abstract class snsBaseUploader
    {
        protected const string offlineInformation = "<html><body><h3>No connection</h3><p>The site can't be reached. Check the network connection and try again.</p></body></html>";
        protected WebBrowser uploadBrowser = null;
        protected CEDCSender m_send = null;
        protected ErrorHandler m_errorHandler = null;
        protected Array m_sFiles = null;
        protected bool m_bLoggedIn = false;
        protected bool m_bLoggedOut = false;
        protected bool m_bCancel = false;
        // The index in m_sFiles of the file being sent.
        protected int m_nFileIndex = 0;
        protected string m_sFileInUpload = string.Empty;

        public abstract string GetSNSName();
        public abstract string GetSNSDescription();
        public abstract bool IsUploadAvailable();
        public abstract void ProcessAutorizedURL(string sUrl);
        protected abstract bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content);
        protected abstract Bitmap getIconAssembly();

        public virtual void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, String status)
        {
            uploadBrowser = browser;
            m_send = send;
            m_errorHandler = errorHandler;
            m_sFiles = listOfFiles;
        }

        public virtual void CancelUpload(bool isWellFinished)
        {
            m_bCancel = true;
        }

        public Bitmap GetSNSIcon()
        {
            return getIconAssembly();
        }

        // Sends the first file; continueUpload sends the rest as each one completes.
        public bool StartUpload()
        {
            m_bCancel = false;
            m_nFileIndex = 0;
            return UploadImage((string)m_sFiles.GetValue(0));
        }

        // The language of the UI culture in English, such as "Chinese" for zh-CN. Only the part
        // before the region is taken, because the full names differ between runtimes.
        protected string GetLocale()
        {
            return CultureInfo.CurrentUICulture.EnglishName.Split('(')[0].Trim();
        }

        // The browser belongs to the UI thread, and InitPlugin calls this from a thread-pool thread.
        protected virtual void NavigateTo(string sUrl)
        {
            if (uploadBrowser.InvokeRequired)
                uploadBrowser.BeginInvoke(new Action<string>(NavigateTo), sUrl);
            else
                uploadBrowser.Navigate(sUrl);
        }

        protected void NavigateToBlank()
        {
            NavigateTo("about:blank");
        }

        protected void NavigateToOfflineInformation()
        {
            if (uploadBrowser.InvokeRequired)
                uploadBrowser.BeginInvoke(new Action(NavigateToOfflineInformation));
            else
                uploadBrowser.DocumentText = offlineInformation;
        }

        protected bool IsLoggedOut(string sUrl)
        {
            return sUrl.IndexOf("logout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected bool UploadImage(string sPath)
        {
            try
            {
                byte[] image = File.ReadAllBytes(sPath);
                string sExtension = Path.GetExtension(sPath).TrimStart('.').ToLowerInvariant();
                string sContent = "image/" + (sExtension == "jpg" ? "jpeg" : sExtension);
                return uploadImageImpl(sPath, Path.GetFileName(sPath), image, sContent);
            }
            catch (Exception ex)
            {
                m_errorHandler.ReportError(this, ex);
                return false;
            }
        }
    }
}
