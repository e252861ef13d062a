// Stand-in for the outside library Const (not in the repository, served by no registry): the
// program's constant data, read from ConstData.xml in the folder given. A debug document,
// ConstData.debug.xml beside it, turns on debug mode while it exists.
using System.IO;
using System.Xml.Linq;

namespace Const
{
    public class ConstData
    {
        public ConstData(string dirPath)
        {
            XElement root = XDocument.Load(Path.Combine(dirPath, "ConstData.xml")).Root;
            UpdateUrl = (string)root.Element("UpdateUrl");
            AuthCodeSubject = (string)root.Element("AuthCodeSubject");

            string debugPath = Path.Combine(dirPath, "ConstData.debug.xml");
            if (File.Exists(debugPath))
            {
                IsDebugMode = true;
                DebugDocument = XDocument.Load(debugPath);
            }
        }

        /// <summary>更新情報の問い合わせ先</summary>
        public string UpdateUrl { get; private set; }

        /// <summary>パッケージの署名者名</summary>
        public string AuthCodeSubject { get; private set; }

        public bool IsDebugMode { get; private set; }

        public XDocument DebugDocument { get; private set; }
    }
}
