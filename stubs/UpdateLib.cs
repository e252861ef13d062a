// Stand-in for the outside library UpdateLib (not in the repository, served by no registry): the
// installed components, read from the product's registry key, and the update query that compares
// them with the update server's XML catalogue.
using Microsoft.Win32;
using SnUpdate;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace UpdateLib
{
    public enum SearchStatus
    {
        Initialize,     // 準備
        Searching,      // 問い合わせ中
        Finished,       // 終了
        Error,          // エラー
    }

    public class UpdateParam
    {
        public enum PackageTypeName
        {
            Application,
            Contents,
            Package,
        }

        public string Name { get; set; }
        public PackageTypeName PackageType { get; set; }
        /// <summary>Empty when the component is not installed.</summary>
        public string InstallFolder { get; set; }
        /// <summary>The installed version; null when the component is not installed.</summary>
        internal string Version { get; set; }
    }

    public class ContentsUpdateParam : UpdateParam
    {
        /// <summary>The installer's product code of the contents.</summary>
        public string ContentsID { get; set; }
        public bool IntegratedVersion { get; set; }
    }

    public class QueryUpdateResult
    {
        public UpdateParam Param { get; set; }
        public bool HasNewVersion { get; set; }
        public string DownloadUrl { get; set; }
    }

    public static class ChojimakuUpdateInfo
    {
        private const string ApplicationName = "超字幕本体";
        private const string FolderValue = "Installation Directory";

        /// <summary>
        /// Lists the installed components from the registry, never the network: the application is
        /// the product key itself and is always listed, the contents and packages are its subkeys.
        /// A missing key means nothing is installed.
        /// </summary>
        public static UpdateInfo CreateUpdateInfo(string url)
        {
            var results = new List<QueryUpdateResult>();
            var application = new UpdateParam { Name = ApplicationName, PackageType = UpdateParam.PackageTypeName.Application };
            results.Add(new QueryUpdateResult { Param = application });

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MELTEVAN\" + ApplicationName))
            {
                if (key != null)
                {
                    ReadValues(key, application);
                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (RegistryKey sub = key.OpenSubKey(name))
                        {
                            UpdateParam.PackageTypeName type;
                            // A subkey without a known package type is not a component.
                            if (sub == null || !Enum.TryParse(sub.GetValue("PackageType") as string, out type))
                            {
                                continue;
                            }
                            UpdateParam param = type != UpdateParam.PackageTypeName.Contents ? new UpdateParam()
                                : new ContentsUpdateParam
                                {
                                    ContentsID = sub.GetValue("ContentsID") as string,
                                    IntegratedVersion = Convert.ToInt32(sub.GetValue("IntegratedVersion", 0)) != 0,
                                };
                            param.Name = name;
                            param.PackageType = type;
                            ReadValues(sub, param);
                            results.Add(new QueryUpdateResult { Param = param });
                        }
                    }
                }
            }
            return new UpdateInfo(url, results);
        }

        private static void ReadValues(RegistryKey key, UpdateParam param)
        {
            param.InstallFolder = key.GetValue(FolderValue) as string;
            param.Version = key.GetValue("Version") as string;
        }
    }

    public class UpdateInfo
    {
        private readonly string url;
        private volatile SearchStatus status = SearchStatus.Initialize;

        internal UpdateInfo(string url, List<QueryUpdateResult> updateResults)
        {
            this.url = url;
            UpdateResults = updateResults;
        }

        public List<QueryUpdateResult> UpdateResults { get; private set; }

        public SearchStatus Status { get { return status; } }

        public string ErrorDetail { get; private set; }

        /// <summary>
        /// Asks the update server on a background thread; Status is Searching until the answer is
        /// read, then Finished, or Error with ErrorDetail.
        /// </summary>
        public void StartAllQuery(Window owner, SNUpdateServer.ExtInfoFlag extInfo)
        {
            status = SearchStatus.Searching;
            var thread = new Thread(() => Query(owner, extInfo));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// One GET of the update URL, answered by a catalogue of Component elements (name, version,
        /// url), matched by name without case as registry keys are. A component is newer when the
        /// catalogue's version is above the installed one, or when it is not installed; components
        /// the catalogue does not name stay without update.
        /// </summary>
        private void Query(Window owner, SNUpdateServer.ExtInfoFlag extInfo)
        {
            try
            {
                var queries = new NameValueCollection();
                queries.Add("extInfo", extInfo.ToString());
                XElement catalogue;
                using (var response = new HttpService.HttpAccess(owner).HttpGetRequest(url, queries, "", null, true))
                using (var stream = response.GetResponseStream())
                {
                    catalogue = XDocument.Load(stream).Root;
                }

                foreach (QueryUpdateResult result in UpdateResults)
                {
                    XElement component = catalogue.Elements("Component")
                        .FirstOrDefault(c => string.Equals((string)c.Attribute("name"), result.Param.Name,
                            StringComparison.OrdinalIgnoreCase));
                    if (component == null)
                    {
                        continue;
                    }
                    var latest = new Version((string)component.Attribute("version"));
                    result.HasNewVersion = result.Param.Version == null || latest > new Version(result.Param.Version);
                    result.DownloadUrl = (string)component.Attribute("url");
                }
                status = SearchStatus.Finished;
            }
            catch (Exception ex)
            {
                ErrorDetail = ex.Message;
                status = SearchStatus.Error;
            }
        }
    }
}
