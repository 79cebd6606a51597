/*
 * Stores only the most recent terminal transaction, as an XML-serialized TransactionStatus in a
 * fixed file under the user's application-data folder. Each SetStatus replaces the file, so it
 * holds one record. GetLastStatus reads that record back, and GetNextNumber derives the next ERC
 * number from it.
 */
using Resto.Front.Api.FirstDataPlugin.Interfaces;
using Resto.Front.Api.FirstDataPlugin.Model;
using System.IO;
using System.Xml.Serialization;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal class Journal : IJournal
    {
        /// <summary>
        /// Returns the stored number plus one, or "1" when the file is missing; for example, a
        /// stored "41" gives "42". It writes nothing; the caller's SetStatus persists the new
        /// number.
        /// </summary>
        public string GetNextNumber()
        {
            int ERCNumber = 0;
            string filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.FirstDataPlugin.TransactionStatus.xml";
            if (File.Exists(filename))
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(TransactionStatus));
                    ERCNumber = int.Parse((xml.Deserialize(reader) as TransactionStatus).ERCNumber);
                }
            }
            ERCNumber++;
            return ERCNumber.ToString();
        }

        public void SetStatus(string ERCNumber, string status)
        {
            string filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.FirstDataPlugin.TransactionStatus.xml";
            // StreamWriter overwrites the file or creates it, but the folder must already exist.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                XmlSerializer xml = new XmlSerializer(typeof(TransactionStatus));
                xml.Serialize(writer, new TransactionStatus { ERCNumber = ERCNumber, Status = status });
            }
        }

        /// <summary>
        /// Returns null when nothing has been recorded yet; callers treat null as nothing to void.
        /// </summary>
        public TransactionStatus GetLastStatus()
        {
            string filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/iiko/Resto.Front.Api.FirstDataPlugin.TransactionStatus.xml";
            if (File.Exists(filename))
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(TransactionStatus));
                    return xml.Deserialize(reader) as TransactionStatus;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
