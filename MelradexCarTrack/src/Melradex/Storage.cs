using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melradex
{
    /// <summary>
    /// The game's save file: blocks of bytes written one after another, each with its length,
    /// in one file per name in the user's application-data folder.
    /// </summary>
    public static class Storage
    {
        static string path;

        /// <summary>
        /// Only names the file: the folder is made by the first Save, so a folder that cannot be
        /// written never stops the game from starting.
        /// </summary>
        public static void Initialize(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "StockCar");
            path = Path.Combine(folder, name + ".sav");
        }

        /// <summary>
        /// Fills each given buffer from the file; false when there is no file or it does not
        /// hold blocks of those sizes.
        /// </summary>
        public static bool Load(byte[][] data)
        {
            lock (typeof(Storage))
            {
                if (!File.Exists(path))
                    return false;
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadInt32() != data.Length)
                        return false;
                    byte[][] read = new byte[data.Length][];
                    for (int i = 0; i < data.Length; i++)
                    {
                        read[i] = reader.ReadBytes(reader.ReadInt32());
                        if (read[i].Length != data[i].Length)
                            return false;
                    }
                    for (int i = 0; i < data.Length; i++)
                        Array.Copy(read[i], data[i], data[i].Length);
                    return true;
                }
            }
        }

        /// <summary>
        /// Writes a new file beside the old one, then puts it in its place, so a save cut short
        /// (the game quits while the save thread writes) leaves the previous save whole.
        /// </summary>
        public static void Save(byte[][] data)
        {
            lock (typeof(Storage))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (BinaryWriter writer = new BinaryWriter(File.Create(path + ".tmp")))
                {
                    writer.Write(data.Length);
                    foreach (byte[] block in data)
                    {
                        writer.Write(block.Length);
                        writer.Write(block);
                    }
                }
                File.Move(path + ".tmp", path, true);
            }
        }

        public static void CopyAsBytes(float value, byte[] destination, int offset, out int newOffset)
        {
            BitConverter.GetBytes(value).CopyTo(destination, offset);
            newOffset = offset + sizeof(float);
        }

        public static T ReadFromBytes<T>(byte[] source, int offset, out int newOffset) where T : struct
        {
            newOffset = offset + Marshal.SizeOf<T>();
            return MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(source, offset, Marshal.SizeOf<T>()));
        }
    }

    /// <summary>The trial rules: Xbox LIVE says whether the game was bought.</summary>
    public static class Trial
    {
        public static bool IsTrial { get { return Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode; } }

        /// <summary>Only a signed-in gamer with the purchase privilege can buy the game.</summary>
        public static bool UserCanPurchase(Microsoft.Xna.Framework.PlayerIndex playerIndex)
        {
            foreach (Microsoft.Xna.Framework.GamerServices.SignedInGamer gamer in Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers)
                if (gamer.PlayerIndex == playerIndex)
                    return gamer.Privileges.AllowPurchaseContent;
            return false;
        }

        public static bool IsTrialAndCanPurchase(Microsoft.Xna.Framework.PlayerIndex playerIndex)
        {
            return IsTrial && UserCanPurchase(playerIndex);
        }
    }
}
