using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Elmebex
{
    /// <summary>
    /// Version Command
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class VersionCommand : IExternalCommand
    {
        /// <summary>
        /// Https URL containing all plugin version information, sorted in descending order (newest at the top).
        /// The environment variable ELMEBEX_VERSION_LIST_URL overrides it when set.
        /// </summary>
        private static readonly string VersionListUrl = Environment.GetEnvironmentVariable("ELMEBEX_VERSION_LIST_URL") ?? "https://plugins.example/api/PluginFile/ElmebexVersionList?orderByDate=true";

        /// <summary>
        /// Command class
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elementSet"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            // Any failure in the three steps below reaches the catch, where its message is shown
            // to the user.
            try
            {
                // Get local plugin version.
                Version localVersion = GetCurrentPluginVersion();

                // Get the latest version data from the server.
                PluginData pluginData = GetLastPluginDataFromServer();

                // Display version information.
                ShowVersionDialog(localVersion, pluginData);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Version", ex.Message);
                // The user has already seen the message, so the command ends as Cancelled instead
                // of Failed.
                return Result.Cancelled;
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Get local plugin version.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private Version GetCurrentPluginVersion()
        {
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return new Version(fileVersionInfo.FileVersion);
            }
            catch
            {
                throw new Exception("The local version of the plugin could not be identified.");
            }
        }

        /// <summary>
        /// Filled from the server's JSON list. Only version and url are read in this file.
        /// </summary>
        public class PluginData
        {
            // ID 값
            public int id { get; set; }

            // 버전 값
            public string version { get; set; }

            // 서버에 저장된 설치 파일 url
            public string url { get; set; }

            // 업데이트 정보
            public string info { get; set; }

            // 파일 id
            public int fileId { get; set; }

            // 업데이트 내역
            public List<object> updates { get; set; }

            // 일자별 정렬 기준
            public DateTime releaseDate { get; set; }
        }

        /// <summary>
        /// Get latest version from the server.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private PluginData GetLastPluginDataFromServer()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // A request over 15 seconds throws, and the catch below turns that into the
                    // generic failure.
                    client.Timeout = TimeSpan.FromSeconds(15);
                    // Result blocks the calling thread until the response arrives or the timeout
                    // hits.
                    HttpResponseMessage response = client.GetAsync(VersionListUrl).Result;

                    // A status outside the success range falls through to the throw below.
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = response.Content.ReadAsStringAsync().Result;
                        // An empty list makes [0] throw, which is caught below. Picking the newest
                        // release relies on the server's descending order.
                        var pluginData = JsonConvert.DeserializeObject<List<PluginData>>(responseBody);
                        
                        // 일자별 내림차순 기준으로 맨처음 데이터를 가져온다.
                        return pluginData[0];
                    }
                }
            }
            catch {}

            // This is reached for network errors, timeouts, non-success statuses, bad JSON or an
            // empty list.
            throw new Exception("Failed to get the latest version of the plugin from the server.");
        }

        /// <summary>
        /// Show the version dialog.
        /// </summary>
        /// <param name="localVersion">Local version</param>
        /// <param name="pluginData">Latest version data</param>
        private void ShowVersionDialog(Version localVersion, PluginData pluginData)
        {
            TaskDialog mainDialog = new TaskDialog("Version")
            {
                MainInstruction = "Version Number: " + localVersion.ToString(),
                CommonButtons = TaskDialogCommonButtons.Close
            };

            if (new Version(pluginData.version) > localVersion)
            {
                mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Click here to download the latest version");
            }


            TaskDialogResult tResult = mainDialog.Show();
            if (TaskDialogResult.CommandLink1 == tResult)
            {
                // Only absolute http and https links are opened. Any other scheme or a local path
                // would be passed to its own shell handler.
                if (!Uri.TryCreate(pluginData.url, UriKind.Absolute, out Uri downloadUri) ||
                    (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp))
                {
                    throw new Exception("The download link of the latest version is not a valid web address.");
                }

                // 시스템의 기본 웹 브라우저로 해당 파일을 다운로드합니다.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = downloadUri.AbsoluteUri,
                    UseShellExecute = true
                };
                // UseShellExecute lets the shell open the URL in the default browser.
                Process.Start(psi);
            }
        }
    }

}
