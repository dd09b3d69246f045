using System;
using System.Threading;
using System.Windows.Forms;
using EDCSender;
using edcPlugins;

namespace PluginHost
{
    /// <summary>
    /// Does the host application's part: makes the plug-in, shows its name, description and icon,
    /// hands it the browser and the files, and passes it every address that the browser reaches.
    /// Each line typed is taken as such an address too, because Mono's browser reaches none;
    /// "upload" starts a run and "cancel" stops it.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form();
            WebBrowser browser = new WebBrowser();
            form.Controls.Add(browser);
            snsFacebookUploader plugin = new snsFacebookUploader();
            Console.WriteLine("{0}: {1} Icon {2}.", plugin.GetSNSName(), plugin.GetSNSDescription(), plugin.GetSNSIcon().Size);
            browser.Navigated += (sender, e) => plugin.ProcessAutorizedURL(e.Url.ToString());
            form.Load += (sender, e) =>
            {
                plugin.Init(browser, new CEDCSender(), new ErrorHandler(), args, "");
                new Thread(() => ReadCommands(form, plugin)) { IsBackground = true }.Start();
            };
            Application.Run(form);
        }

        static void ReadCommands(Form form, snsFacebookUploader plugin)
        {
            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                form.Invoke(new Action(() =>
                {
                    if (sLine == "upload" && plugin.IsUploadAvailable())
                        plugin.StartUpload();
                    else if (sLine == "upload")
                        Console.WriteLine("Upload is not available.");
                    else if (sLine == "cancel")
                        plugin.CancelUpload(false);
                    else
                        plugin.ProcessAutorizedURL(sLine.Trim());
                    Console.WriteLine("Upload available: {0}", plugin.IsUploadAvailable());
                }));
            }
            form.Invoke(new Action(form.Close));
        }
    }
}
