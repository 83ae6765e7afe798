// Stand-in for MGCB's WavImporter + SoundEffectProcessor, which probe and convert audio with the
// mgcb-ffprobe/mgcb-ffmpeg tools that NuGet does not serve to these machines. Reads an uncompressed PCM
// .wav file as it is and writes it as a SoundEffect XNB (read back by MonoGame's SoundEffectReader).
using System;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace Stubs.Pipeline
{
    /// <summary>The two chunks of a PCM .wav file that a SoundEffect needs.</summary>
    public class PcmWavContent
    {
        /// <summary>The WAVEFORMATEX structure (the "fmt " chunk, with cbSize).</summary>
        public byte[] Format;
        /// <summary>The samples (the "data" chunk).</summary>
        public byte[] Data;
        public int BlockAlign;
        public int AverageBytesPerSecond;
    }

    [ContentImporter(".wav", DisplayName = "PCM WAV Importer (stand-in for ffmpeg)", DefaultProcessor = "PassThroughProcessor")]
    public class PcmWavImporter : ContentImporter<PcmWavContent>
    {
        public override PcmWavContent Import(string filename, ContentImporterContext context)
        {
            PcmWavContent wav = new PcmWavContent();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filename)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF")
                    throw new InvalidContentException("Not a RIFF file: " + filename);
                reader.ReadInt32();
                reader.ReadChars(4);
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    byte[] chunk = reader.ReadBytes(reader.ReadInt32());
                    // Chunks are padded to an even size.
                    if (chunk.Length % 2 == 1 && reader.BaseStream.Position < reader.BaseStream.Length)
                        reader.ReadByte();
                    if (id == "fmt ")
                    {
                        if (BitConverter.ToInt16(chunk, 0) != 1)
                            throw new InvalidContentException("Only uncompressed PCM is supported: " + filename);
                        wav.Format = new byte[18];
                        Array.Copy(chunk, wav.Format, 16);
                        wav.AverageBytesPerSecond = BitConverter.ToInt32(chunk, 8);
                        wav.BlockAlign = BitConverter.ToInt16(chunk, 12);
                    }
                    else if (id == "data")
                        wav.Data = chunk;
                }
            }
            if (wav.Format == null || wav.Data == null)
                throw new InvalidContentException("No fmt or data chunk: " + filename);
            return wav;
        }
    }

    [ContentTypeWriter]
    public class PcmWavWriter : ContentTypeWriter<PcmWavContent>
    {
        protected override void Write(ContentWriter output, PcmWavContent value)
        {
            output.Write(value.Format.Length);
            output.Write(value.Format);
            output.Write(value.Data.Length);
            output.Write(value.Data);
            // Loop start and length in samples, then the duration in milliseconds.
            output.Write(0);
            output.Write(value.Data.Length / value.BlockAlign);
            output.Write((int)(value.Data.Length * 1000L / value.AverageBytesPerSecond));
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "Microsoft.Xna.Framework.Content.SoundEffectReader, MonoGame.Framework";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "Microsoft.Xna.Framework.Audio.SoundEffect, MonoGame.Framework";
        }
    }
}
