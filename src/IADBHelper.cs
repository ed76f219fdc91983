/*
 * Two database helpers, each opening a fresh IADBContext per call. CleanupSettings removes every
 * setting whose expiry time has passed and saves once. GetModelID maps an engine ID string to its
 * numeric engineID, returning 0 when none matches.
 */
using AssistantDLL7.Models;

namespace AssistantDLL7
{
    public class IADBHelper
    {
        public void CleanupSettings()
        {
            using (var db = new IADBContext())
            {
                db.Settings.Where(q => q.dtExpires != null && q.dtExpires < DateTime.Now).ToList().ForEach(x =>
                {
                    db.Settings.Remove(x);
                });                
                db.SaveChanges();
            }
        }
        public int GetModelID(string modelName)
        {
            using (IADBContext db = new IADBContext())
            {
                return db.Engines.Where(q => q.ID == modelName).Select(q => q.engineID).FirstOrDefault();
            }
        }
    }
}
