/*
 * Reads and writes three blocks of save data (progression, race settings and per-model paint
 * customs) through Storage. Load runs synchronously into buffers sized from game constants and
 * hands them to their owners only on success. Save runs the write on a background managed thread
 * and uses a static flag to refuse new saves until it ends.
 */
using System;
using Microsoft.Xna.Framework;

namespace Melradex.CarTrack
{
    public class SaveLoad
    {
        private static bool saving = false;

        /// <summary>
        /// Kept so the callback can end the very thread it runs on.
        /// </summary>
        private static Threading.ManagedThread thread;

        public static void Load()
        {
            Storage.Initialize("save-data");

            try
            {
                // Block order matches what SaveCallback writes: progression, then settings, then
                // paint customs.
                byte[][] result = new byte[3][];
                
                result[0] = new byte[Car.NumberOfDifferentCarModels];
                result[1] = new byte[RaceLogic.SizeOfSettingsInBytes];
                // One paint-custom record per car model, laid end to end.
                result[2] = new byte[RaceLogic.SizeOfEachPaintCustomsInBytes * Car.NumberOfDifferentCarModels]; 

                bool success = Storage.Load(result);

                // Nothing is reset unless Storage.Load reports success, and any exception is
                // caught and ignored.
                if (success)
                {
                    Progression.Instance.ResetWithLoadData(result[0]);
                    RaceLogic.Instance.ResetWithLoadData(result[1], result[2]);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void Save()
        {
            // Trial games never save; a save asked for while one is under way is not started.
            if (!saving && !Trial.IsTrial)
            {
                saving = true;
                thread = new Threading.ManagedThread();
                thread.AddTask(new Threading.ThreadTask(SaveCallback));
            }
        }

        private static void SaveCallback()
        {
            try
            {
                // The data is read from its owners on the save thread when it runs, not when Save
                // was called.
                Storage.Save(new byte[3][] { Progression.Instance.SaveData, RaceLogic.Instance.SaveDataSettings, RaceLogic.Instance.SaveDataPaintCustoms });
            }
            catch (Exception) { }
            // This thread is told to end before a new save may start and take its place.
            thread.Kill();
            // Cleared last, so Save stays blocked until this callback has finished.
            saving = false;
        }
    }
}
