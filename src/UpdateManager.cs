/*
 * Client self-update support. CheckUpdate fetches an XML version list from the configured server
 * through getVersionInfo, which fills the static DownloadUrl and UpdateVersion from the first item
 * whose os is windows, and reports whether that version is newer than ConfigUtil.Version.
 * ExecuteUpdateProcess then starts the separate updater elevated, passing this process name, the
 * executable path and those values as quoted arguments. UpdateAutoUpdate moves files from an
 * autoUpdate subfolder into the application folder.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Net;
using Telvador.Log;
using System.Reflection;
using System.IO;
using System.Net.Cache;
using System.Text.RegularExpressions;

namespace Telvador
{
    public class UpdateManager
    {
        public static string DownloadUrl; //最新版本下载链接
        public static string UpdateVersion; //最新版本版本号

        /// <summary>
        /// 检查更新
        /// </summary>
        public static bool CheckUpdate()
        {
            if (ConfigUtil.IsXP) //WindowsXP 不做更新
                return false;
            if (String.IsNullOrEmpty(ConfigUtil.Server))//无server,不连接WEB 不做更新
                return false;
            Version updateVersion;
            // getVersionInfo runs first and sets the statics; an unparseable remote version gives
            // false, while 2.1.0 against a local 2.0.5 compares greater and gives true.
            if (getVersionInfo() && Version.TryParse(UpdateVersion, out updateVersion) && updateVersion.CompareTo(new Version(ConfigUtil.Version)) > 0)
            {
                LogWriter.WriteLog(Log.Level.INFO, "发现新版本 " + UpdateVersion + " " + DownloadUrl);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 启动客户端更新程序
        /// </summary>
        public static void ExecuteUpdateProcess()
        {
            //启动更新程序
            string mainEXE = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
            string autoUpdateEXE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telvador.AutoUpdate.exe");
            string mainId = Process.GetCurrentProcess().ProcessName;
            Process updateProcess = new Process();
            updateProcess.StartInfo.FileName = autoUpdateEXE;
            // Argument order is process name, quoted executable path, server, download URL,
            // current version, new version.
            updateProcess.StartInfo.Arguments = mainId + " " + mainEXE + " " + quoteArgument(ConfigUtil.Server) + " " + quoteArgument(DownloadUrl) + " " + quoteArgument(ConfigUtil.Version) + " " + quoteArgument(UpdateVersion);
            // With the RunAs verb, Windows starts the updater elevated.
            updateProcess.StartInfo.Verb = "RunAs";
            updateProcess.Start();
            LogWriter.WriteLog(Log.Level.INFO, "启动自动更新程序");
        }

        //将参数加引号，避免其中的空格或引号拆分出额外参数
        private static string quoteArgument(string value)
        {
            if (String.IsNullOrEmpty(value))
                return value;
            // Backslashes before a quote are doubled and the quote escaped, then trailing
            // backslashes are doubled so they cannot escape the closing quote: say "hi" becomes
            // "say \"hi\"", and C:\dir\ becomes "C:\dir\\".
            string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        //更新AutoUpdate程序
        public static void UpdateAutoUpdate()
        {
            string updateDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "autoUpdate");
            if (Directory.Exists(updateDirectory))
            {
                try
                {
                    string[] files = Directory.GetFiles(updateDirectory);
                    foreach (string file in files)
                    {
                        // Each file overwrites its namesake in the base folder and is then
                        // deleted; on the first failure the remaining files and the folder are
                        // left in place.
                        File.Copy(file,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,Path.GetFileName(file)) , true);
                        File.Delete(file);
                    }
                    Directory.Delete(updateDirectory);
                    LogWriter.WriteLog(Level.INFO,"update auto update files complete");
                }
                catch(Exception e)
                {
                    LogWriter.WriteLog(Level.ERROR, "update auto update file error：" + e.Message);
                }
            }
            // Cleared whether or not the folder existed or the copy succeeded.
            ConfigUtil.NewlyUpdated = false;
        }

        //获取最新WIN版本更新连接
        private static bool getVersionInfo()
        {
            string baseUrl = ConfigUtil.Server + "/static/client/version_info.xml";
            WebResponse webResponse;
            try
            {
                WebRequest request = WebRequest.Create(baseUrl);
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                // Milliseconds, so 36 seconds.
                request.Timeout = 36000;
                webResponse = request.GetResponse();
            }
            catch(Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, "check update request error:" + e.Message);
                return false;
            }
            
            Stream responseStream = webResponse.GetResponseStream();
            if (responseStream == null) //请求失败
            {
                webResponse.Close();
                return false;
            }
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the XML are not fetched.
            xmlDocument.XmlResolver = null;
            try
            {
                xmlDocument.Load(responseStream);
            }
            catch (Exception e)
            {
                LogWriter.WriteLog(Level.ERROR, "check update response error:" + e.Message);
                return false;
            }
            finally
            {
                // Closed in finally, so the response is released whether Load succeeds or throws.
                responseStream.Close();
                webResponse.Close();
            }
            // Expects a root element named items; the first child whose os text is windows wins,
            // even when its url or version is missing, which leaves DownloadUrl as the server
            // alone and UpdateVersion empty.
            XmlNode xmlNode = xmlDocument.SelectSingleNode("items");
            if (xmlNode == null)
                return false;
            XmlNodeList xmlNodeList = xmlNode.ChildNodes;
            if (xmlNodeList.Count != 0)
            {
                foreach (XmlNode item in xmlNodeList)
                {
                    var os = item.SelectSingleNode("os");
                    if (os != null && os.InnerText == "windows")
                    {
                        var url = item.SelectSingleNode("url");
                        string urlPath = url != null ? url.InnerText : ("");
                        DownloadUrl = ConfigUtil.Server + urlPath;
                        var version = item.SelectSingleNode("version");
                        UpdateVersion = version != null ? version.InnerText : ("");
                        return true;
                    }
                }
            }
            return false;
        }

    }
}
