/*
 * File persistence contract addressed by item path, folder and file name. Optional flags choose
 * appending, external storage or a backup copy, and Save is the awaitable twin of SaveSync.
 */
using PCLStorage;
using Survey.TransitionLogic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Survey;

namespace talraRel {
    public interface IIOHelper {
        Task<bool> Save(string itemPath, string folder, string fileName, string data, bool appendData = false, bool useExternal = false);
        //Startup critical operations should use the synchronous version
        bool SaveSync(string itemPath, string folder, string fileName, string data, bool appendData = false, bool useExternal = false);
        string Load(string itemPath, string folder, string fileName, bool checkBackup = false, bool useExternal = false);
        bool Delete(string itemPath, string folder, string fileName, bool checkBackup = false, bool useExternal = false);
    }
}
