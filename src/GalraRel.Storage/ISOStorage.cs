/*
 * Keeps one text message in the assembly's machine-wide isolated storage, at a fixed file inside a
 * fixed folder. The constructor sets up the store and path that both methods use. WriteData
 * creates the folder when needed and replaces the file's contents, while GetData reads the whole
 * file back.
 */
using System.IO;
using System.IO.IsolatedStorage;

namespace GalraRel.Storage
{
    public class ISOStorage
    {
        private readonly string applicationDirectory;
        private readonly string filePath;
        private readonly IsolatedStorageFile isolatedStorage;

        public ISOStorage()
        {
            // Machine scope means every user on the computer running this assembly shares the same
            // store.
            isolatedStorage = IsolatedStorageFile.GetMachineStoreForAssembly();
            applicationDirectory = @"GalraRel\Billboard\";
            filePath = string.Format(@"{0}MOLServiceMessage.msg", applicationDirectory);
        }

        public bool WriteData(string content)
        {
            if (isolatedStorage == null)
            {
                return false;
            }

            if (!isolatedStorage.DirectoryExists(applicationDirectory))
            {
                isolatedStorage.CreateDirectory(applicationDirectory);
            }

            // CreateFile truncates an existing file, so each write replaces the previous message.
            using (var fs = isolatedStorage.CreateFile(filePath))
            {
                using(var sw = new StreamWriter(fs))
                {
                    sw.Write(content);
                }
            }
            return true;
        }

        public string GetData()
        {
            if (isolatedStorage == null)
            {
                return string.Empty;
            }

            // FileMode.Open throws if the file is absent, for example when GetData runs before any
            // WriteData.
            using (IsolatedStorageFileStream fs = isolatedStorage.OpenFile(filePath, FileMode.Open, FileAccess.Read))
            {
                using(var sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
        }


    }
}
