/*
 * Uploads the user's image files to Facebook through a browser-driven sign-in and the Graph API.
 * Init starts InitPlugin in the background, which checks connectivity, reuses a stored token if
 * the Graph API still accepts it, and otherwise opens the OAuth dialog. ProcessAutorizedURL
 * receives browser URLs: it reads the token from the redirect, saves it and opens an album page,
 * and when a known album page is seen it selects that album and marks the plugin logged in.
 * uploadImageImpl starts an asynchronous post per file, and m_Facebook_PostCompleted chains to the
 * next file through continueUpload, sending progress to the UI thread with
 * uploadBrowser.BeginInvoke. m_sToken, m_sCurrAlbum, m_bLoggedIn and m_nFileIndex are shared
 * across these steps.
 */
using Facebook;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EDCSender;
using System.Net;
using System.Drawing;

namespace edcPlugins
{
    public class snsFacebookUploader : snsBaseUploader
    {
        /// <summary>
        /// The dialog asks for response_type=token, so the token comes back inside the redirect
        /// URL, where ProcessAutorizedURL parses it out.
        /// </summary>
        protected const string facebookAccessURL = "https://www.facebook.com/dialog/oauth?client_id=YOUR_FACEBOOK_APP_ID&redirect_uri=http://www.quavilor.com/edc&scope=user_photos,publish_stream,user_website&response_type=token";
        protected const string facebookAlbumDefaultName = "Easy Document Creator Photos.";
        protected const string facebookDefaultMessage = "The image is uploaded by Easy Document Creator application";
        /// <summary>
        /// Searched for in visited URLs; the text after it, up to the next '.', is taken as an
        /// album id.
        /// </summary>
        protected const string albumURL = "www.facebook.com/media/set/?set=a.";
        protected const string photosURL = "/media/albums/?";
        protected const string accessToken = "access_token=";
        protected const string photostreamPostfix = "&sk=photos_stream";
        protected const string initialPlace = "https://www.facebook.com/profile.php?sk=photos";
        protected const string facebookUrl = "www.facebook.com";
        protected const string facebookLoginUri = "https://www.facebook.com/ai.php?aed=";
        /// <summary>
        /// Null until a token is loaded from settings or read from the redirect; ResetFacebookToken
        /// sets it back to null.
        /// </summary>
        protected string m_sToken = null;
        protected string m_sID = string.Empty;
        /// <summary>
        /// Empty means uploads go to /me/photos; set only when a visited album page matches one of
        /// the user's albums.
        /// </summary>
        protected string m_sCurrAlbum = string.Empty;
        /// <summary>
        /// Created on the first upload and then reused, so the PostCompleted handler is attached
        /// only once.
        /// </summary>
        protected FacebookClient m_Facebook = null;

        public snsFacebookUploader()
            : base()
        {
            m_bLoggedIn = false;
        }
        public override string GetSNSName()
        {
            // For the "Chinese" locale an empty name is returned; every other locale gets
            // "Facebook".
            if (GetLocale().Equals("Chinese"))
                return string.Empty;
            else
                return "Facebook";
        }
        public override string GetSNSDescription()
        {
            return "Upload image to Facebook social network.";

        }

        public override void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, String status)
        {
            base.Init(browser, send, errorHandler, listOfFiles, status);
            // BeginInvoke runs InitPlugin on another thread so the network checks don't block the
            // caller; with a null callback its end is never collected.
            InitDelegate deleg = new InitDelegate(InitPlugin);
            deleg.BeginInvoke(send, null, null);
        }

        protected delegate void InitDelegate(CEDCSender send);

        /// <summary>
        /// Checks run in order: host reachable, host accessible, stored token valid, then the OAuth
        /// dialog as fallback. Each failing connectivity check clears m_bLoggedIn and refreshes the
        /// sender before returning.
        /// </summary>
        public void InitPlugin(CEDCSender send)
        {
            if (!HttpAPILayer.IsConnectionAvailable(facebookUrl))
            {
                NavigateToOfflineInformation();
                m_bLoggedIn = false;
                m_send.Refresh();
                return;
            }
            if (!HttpAPILayer.IsConnectionAccessible(facebookUrl))
            {
                // The host answers but isn't accessible, so the plain site is shown instead of the
                // dialog.
                NavigateTo(facebookUrl);
                m_bLoggedIn = false;
                m_send.Refresh();
                return;
            }

            if (TryLoadFacebookTokenfromProperties(send))
            {
                // A stored token is checked with a Graph call before reuse; a rejected one is
                // erased so the dialog below asks for a new one.
                if (CheckCurrentFacebookAccessToken())
                {
                    NavigateTo(initialPlace);
                    return;
                }
                else
                {
                    ResetFacebookToken(send);
                }
            }
            NavigateTo(facebookAccessURL);
        }

        public override void CancelUpload(bool isWellFinished)
        {
            base.CancelUpload(isWellFinished);
        }

        public override bool IsUploadAvailable()
        { 
            // m_bLoggedIn becomes true only in ProcessAutorizedURL, after a visited album page
            // matches one of the user's albums.
            return  HttpAPILayer.IsConnectionAvailable(facebookUrl) && m_sFiles.Length > 0 && m_bLoggedIn;
        }

        public override void ProcessAutorizedURL(string sUrl)
        {
            int nStart = sUrl.IndexOf("http://www.quavilor.com/edc");
            // The URL counts as the sign-in redirect only when it starts with the redirect address
            // (IndexOf returns 0).
            if (nStart == 0)
            {
                nStart = sUrl.IndexOf(accessToken, nStart + "http://www.quavilor.com/edc".Length);
                if (nStart >= 0)
                {
                    // The token is the text between "access_token=" and the next '&'; for
                    // "...#access_token=abc&expires_in=60" it is "abc".
                    int nEnd = sUrl.IndexOf('&', nStart + accessToken.Length);
                    string sAccess = sUrl.Substring(nStart, nEnd - nStart);
                    m_sToken = sAccess.Substring(accessToken.Length, sAccess.Length - accessToken.Length);
                    if (m_send != null)
                    {
                        object value = m_sToken;
                        // Saved under the key TryLoadFacebookTokenfromProperties reads, so a later
                        // session can reuse the token.
                        m_send.Write("boot.save.facebook.token", ref value);
                    }
                    ToFacebookPhotos();
                }
                else
                {
                    NavigateToBlank();
                }
            }
            else
            {
                int nStartAlbum = sUrl.IndexOf(albumURL);
                if (nStartAlbum >= 0)
                {
                    int nEndAlbum = nStartAlbum + albumURL.Length;
                    int nEndId = sUrl.IndexOf('.', nEndAlbum);
                    string sIdAlbum = sUrl.Substring(nEndAlbum, nEndId - nEndAlbum);
                    // A match sets the album and logged-in state and returns at once, skipping the
                    // logout checks below.
                    FacebookAPI fb = new FacebookAPI(m_sToken);
                    JSONObject result = fb.Get("/me/albums");
                    for (int i = 0; i < result.Dictionary["data"].Array.Length; i++)
                    {
                        string sIdAlbumCompare = result.Dictionary["data"].Array[i].Dictionary["id"].String;
                        if (sIdAlbumCompare == sIdAlbum)
                        {
                            m_sCurrAlbum = sIdAlbumCompare;
                            m_bLoggedIn = true;
                            return;
                        }
                    }
                }

            }

            // After a logout, reaching the login page starts the OAuth dialog again.
            if (m_bLoggedOut)
            {
                int nStartURL = sUrl.IndexOf(facebookLoginUri);
                if (nStartURL >= 0)
                {
                    m_bLoggedOut = false;
                    uploadBrowser.Navigate(facebookAccessURL);
                    return;
                }
            }
            // When IsLoggedOut accepts the URL, the login state is cleared and the stored token is
            // erased.
            if (IsLoggedOut(sUrl))
            {
                m_bLoggedIn = false;
                m_bLoggedOut = true;
                ResetFacebookToken(m_send);
            }
        }

        /// <summary>
        /// Returns true once the post has been started, not when it finishes; the outcome arrives
        /// in m_Facebook_PostCompleted. An exception while starting is reported through
        /// ProcessException and gives false.
        /// </summary>
        protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
        {
            bool bRes = false;
            m_sFileInUpload = s_name;
            try
            {
                if (m_Facebook == null)
                {
                    m_Facebook = new FacebookClient();
                    m_Facebook.PostCompleted += new EventHandler<FacebookApiEventArgs>(m_Facebook_PostCompleted);
                }
                Dictionary<string, object> dict = new Dictionary<string, object>();
                FacebookMediaObject media = new FacebookMediaObject();
                media.FileName = s_name;
                media.ContentType = s_content;
                media.SetValue(image);
                dict.Add("image", media);
                dict.Add("access_token", m_sToken);
                // If you do not specify album then default album will be used 
                if (null != m_sCurrAlbum && !m_sCurrAlbum.Equals(string.Empty))
                {
                    m_Facebook.PostAsync("/" + m_sCurrAlbum + "/photos", dict);
                }
                else
                {
                    m_Facebook.PostAsync("/me/photos", dict);
                }
                bRes = true;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return bRes;
        }

        protected override Bitmap getIconAssembly()
        {
            return snsFacebookPlugin.Properties.Resources.sns_logo_facebook_small;
        }

        private bool TryLoadFacebookTokenfromProperties(CEDCSender send)
        {
            // Only a string result is accepted, and a zero-length string counts as no stored
            // token.
            object objValue = 0;
            if (send.Read("boot.save.facebook.token", ref objValue, IntPtr.Zero) == CEDCSender.S_OK)
            {
                string sValue = "";
                if (objValue.GetType().IsInstanceOfType(sValue))
                {
                    sValue = (string)objValue;
                    if (sValue.Length > 0)
                    {
                        m_sToken = sValue;
                        return true;
                    }
                }
            }
            return false;
        }

        protected bool CheckCurrentFacebookAccessToken()
        {
            try
            {
                WebClient client = new WebClient();
                // A JSON body holding "error" means the token was rejected. Any exception also
                // yields false, and only FacebookAPIException is reported.
                string result = client.DownloadString("https://graph.facebook.com/me?access_token=" + m_sToken);
                JSONObject json = JSONObject.CreateFromString(result);
                return !json.Dictionary.ContainsKey("error");
            }
            catch (FacebookAPIException ex)
            {
                ProcessException(ex);
            }
            catch (Exception)
            {

            }

            return false;
        }

        protected void ResetFacebookToken(CEDCSender send)
        {
            // An empty string is written rather than removing the key;
            // TryLoadFacebookTokenfromProperties treats it as no token.
            object EmptyToken = string.Empty;
            send.Write("boot.save.facebook.token", ref EmptyToken);
            m_sToken = null;
        }

        /// <summary>
        /// With no albums, one is created with the default name and message; otherwise the first
        /// album's link and owner id ("from" then "id") are used. When the opened album URL is
        /// later passed to ProcessAutorizedURL, its album id can be matched there.
        /// </summary>
        protected void ToFacebookPhotos()
        {
            try
            {
                FacebookAPI api = new FacebookAPI(m_sToken);
                JSONObject result = api.Get("/me/albums");
                string sLink = string.Empty;
                if (result.Dictionary["data"].Array.Length == 0)
                {
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    parameters.Add("name", facebookAlbumDefaultName);
                    parameters.Add("message", facebookDefaultMessage);
                    JSONObject res = api.Post("/me/albums", parameters);
                    m_sID = res.Dictionary["id"].String;
                    sLink = res.Dictionary["link"].String;
                }
                else
                {
                    m_sID = result.Dictionary["data"].Array[0].Dictionary["from"].Dictionary["id"].String;
                    sLink = result.Dictionary["data"].Array[0].Dictionary["link"].String;
                }
                NavigateTo(sLink);
            }
            catch (FacebookAPIException ex)
            {
                m_bLoggedIn = false;
                ProcessException(ex);
            }
        }

        protected delegate void OnFacebookDoneEvent(object value);
        /// <summary>
        /// Runs on the browser's thread. A uint is a progress percent forwarded as "base.scale";
        /// 100 or a cancel request ends the upload as finished. Any other value, such as the false
        /// sent after an error, ends it as not finished.
        /// </summary>
        private void OnFacebookPostDone(object value)
        {
            try
            {
                if (m_send != null)
                {
                    if (value.GetType() == typeof(uint))
                    {
                        m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref value);
                        uint percent = (uint)value;
                        if (100u == percent || m_bCancel)
                        {
                            CancelUpload(true);
                            uploadBrowser.Refresh();

                        }
                        else
                            m_send.Refresh();
                    }
                    else
                    {
                        CancelUpload(false);
                        uploadBrowser.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                m_errorHandler.ReportError(this, ex);
            }
        }
        /// <summary>
        /// Raised after each PostAsync, so its work is queued to the browser's thread with
        /// BeginInvoke.
        /// </summary>
        void m_Facebook_PostCompleted(object sender, FacebookApiEventArgs e)
        {
            OnFacebookDoneEvent onFacebookDoneDeleg = new OnFacebookDoneEvent(OnFacebookPostDone);
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    m_errorHandler.ReportError(this, e.Error.Message);

                    // After this false notice the code still falls through to the final 100u
                    // notice below.
                    uploadBrowser.BeginInvoke(onFacebookDoneDeleg, new object[] { false });
                }
                // When continueUpload has queued the next file, the next PostCompleted event
                // reports it. In that case no final notice is sent here. After an error no next
                // file is sent.
                if(e.Error == null && continueUpload())
                    return;
            }
            else
            {
                ProcessException(e.Error);
            }

            // Reached on cancellation, on error, or when no further file was started.
            uploadBrowser.BeginInvoke(onFacebookDoneDeleg, new object[] { 100u });
        }

        /// <summary>
        /// An empty hook that subclasses may override.
        /// </summary>
        protected virtual void navigateTopSignedInURL()
        {
            return;
        }

        /// <summary>
        /// The index is advanced before the check, so this returns true only when the next file has
        /// started uploading; with cancel set or no files left it returns false.
        /// </summary>
        protected virtual bool continueUpload()
        {
            OnFacebookDoneEvent onFacebookDoneDeleg = new OnFacebookDoneEvent(OnFacebookPostDone);
            m_nFileIndex++;
            if (m_bCancel == false && m_nFileIndex < m_sFiles.Length)
            {
                if (UploadImage((string)m_sFiles.GetValue(m_nFileIndex)))
                {

                    // The file at m_nFileIndex is now being sent, so the progress is the share of
                    // files already started. For example, with 4 files and m_nFileIndex 1
                    // the value is (uint)(100 / 4.0f) = 25.
                    object percent = (uint)((float)(m_nFileIndex * 100u) / m_sFiles.Length);
                    if (m_send != null)
                    {
                        uploadBrowser.BeginInvoke(onFacebookDoneDeleg, new object[] { percent });
                    }
                    return true;
                }
            }
            return false;
        }

        private void ProcessException(Exception ex)
        {
            // Later checks override earlier ones, so an exception matching several types gets the
            // last matching code. FacebookApiException and FacebookAPIException are separate
            // types; the latter sets a code only when its Type is "Server Error".
            int errorCode = 108;


            if (ex is FacebookApiException)
            {
                errorCode = 503;
            }
            if (ex is FacebookOAuthException)
            {
                errorCode = 401;
            }
            if (ex is FacebookApiLimitException)
            {
                errorCode = 111;
            }

            if (ex is FacebookAPIException)
            {
                if ((ex as FacebookAPIException).Type.Equals("Server Error"))
                    errorCode = 503;
            } 
            
            m_errorHandler.ReportError(this, errorCode);
        }
    }
}
