/*
 * Splits files into content-defined chunks and names each chunk by the first 16 bytes of its
 * SHA-256, so a new file can be rebuilt from an older copy plus downloaded byte ranges. WriteIndex
 * scans the new file and stores its chunk lengths and keys. Build reads that index, scans the old
 * file for chunks with equal keys, copies those into the output and returns the ranges still
 * missing. Fill then writes each downloaded range into that output at its offset. Build must run
 * first, because it creates the output at full size.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

// Content-defined chunking (gear rolling hash, FastCDC cut rule): a cut depends
// only on nearby bytes, so an insertion or deletion shifts no later chunk and an
// older copy of a file donates every chunk the new build kept.  Chunks are at
// least 64 KiB, normally around 256 KiB, and at most 1 MiB.
public static class ObvetroDelta
{
    public const int MinSize = 64 * 1024, AvgSize = 256 * 1024, MaxSize = 1024 * 1024;

    /// <summary>
    /// Below AvgSize a cut needs the top 20 bits of the hash clear, which is rarer. After AvgSize
    /// only the top 16 bits must be clear, which pulls chunk lengths toward the average. The hash
    /// shifts left once per byte, so these bits depend only on roughly the last 64 bytes.
    /// </summary>
    const ulong MaskS = 0xFFFFF00000000000UL;
    const ulong MaskL = 0xFFFF000000000000UL;

    static readonly byte[] Magic = { (byte)'A', (byte)'4', (byte)'C', (byte)'D', (byte)'C', (byte)'1', 0, 0 };
    /// <summary>
    /// The table is fixed and derived from a constant seed, so every process cuts the same file at
    /// the same places. Changing it would make stored indexes disagree with fresh scans, and
    /// ReadIndex would not detect this.
    /// </summary>
    static readonly ulong[] Gear = MakeGear();
    static ulong[] MakeGear()
    {
        var t = new ulong[256];
        ulong x = 0x4153544F4E494134UL;
        for (int i = 0; i < 256; i++)
        {
            x = unchecked(x + 0x9E3779B97F4A7C15UL);
            ulong z = x;
            z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
            z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
            t[i] = z ^ (z >> 31);
        }
        return t;
    }

    // length of the chunk that starts at start, given n bytes available there
    internal static int Cut(byte[] b, int start, int n)
    {
        // For example, with 50,000 bytes left the whole remainder is one chunk. With 2 MiB left,
        // max is 1 MiB and avg is 256 KiB.
        if (n <= MinSize) return n;
        int max = n < MaxSize ? n : MaxSize, avg = n < AvgSize ? n : AvgSize;
        // Hashing starts at MinSize, so the first 64 KiB never affect the cut, and only the final
        // chunk of a file can be shorter.
        ulong h = 0; int i = MinSize; var gear = Gear;
        for (; i < avg; i++) { h = (h << 1) + gear[b[start + i]]; if ((h & MaskS) == 0) return i + 1; }
        for (; i < max; i++) { h = (h << 1) + gear[b[start + i]]; if ((h & MaskL) == 0) return i + 1; }
        // No boundary was found before max, so the cut is forced there or at the end of the
        // available bytes.
        return max;
    }

    public struct Key : IEquatable<Key>
    {
        public ulong A, B;
        public bool Equals(Key o) { return A == o.A && B == o.B; }
        public override bool Equals(object o) { return o is Key && Equals((Key)o); }
        /// <summary>
        /// Uses only A for the hash, while Equals compares both halves.
        /// </summary>
        public override int GetHashCode() { return unchecked((int)A ^ (int)(A >> 32)); }
    }

    delegate void ChunkHandler(long offset, int length, Key key);

    // hash the whole file chunk by chunk through a 64 MiB window
    static void Scan(string path, ChunkHandler handler)
    {
        const int WIN = 64 << 20;
        byte[] buf = new byte[WIN];
        using (var sha = new SHA256Cng())
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        {
            int have = 0, off = 0;
            long basePos = 0;
            bool eof = false;
            for (; ; )
            {
                // Refills when fewer than MaxSize bytes remain after off, moving the unread tail
                // to the front, so Cut always sees a full maximum chunk until end of file. basePos
                // is the file offset of buf[0].
                if (!eof && have - off < MaxSize)
                {
                    Buffer.BlockCopy(buf, off, buf, 0, have - off);
                    basePos += off; have -= off; off = 0;
                    while (have < WIN) { int n = fs.Read(buf, have, WIN - have); if (n <= 0) { eof = true; break; } have += n; }
                }
                int remain = have - off;
                // An empty file produces no chunks.
                if (remain == 0) return;
                int len = Cut(buf, off, remain);
                byte[] h = sha.ComputeHash(buf, off, len);
                var key = new Key { A = BitConverter.ToUInt64(h, 0), B = BitConverter.ToUInt64(h, 8) };
                handler(basePos + off, len, key);
                off += len;
            }
        }
    }

    // write the chunk list of a file: magic, cut parameters, total size, then
    // length and key of every chunk
    public static int WriteIndex(string sourcePath, string indexPath)
    {
        var lens = new List<int>(); var keys = new List<Key>();
        long total = 0;
        Scan(sourcePath, delegate(long off, int len, Key k) { lens.Add(len); keys.Add(k); total += len; });
        string tmp = indexPath + ".tmp";
        using (var bw = new BinaryWriter(new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)))
        {
            bw.Write(Magic);
            bw.Write(MinSize); bw.Write(AvgSize); bw.Write(MaxSize);
            bw.Write(total); bw.Write(lens.Count);
            for (int i = 0; i < lens.Count; i++) { bw.Write(lens[i]); bw.Write(keys[i].A); bw.Write(keys[i].B); }
        }
        // The index is written to a temporary file and then moved into place, so it is never read
        // half-written. The delete and the move are still two separate steps.
        if (File.Exists(indexPath)) File.Delete(indexPath);
        File.Move(tmp, indexPath);
        return lens.Count;
    }

    static void ReadIndex(string indexPath, out long size, out int[] lens, out Key[] keys)
    {
        using (var br = new BinaryReader(new FileStream(indexPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)))
        {
            byte[] m = br.ReadBytes(8);
            for (int i = 0; i < 8; i++) if (m.Length != 8 || m[i] != Magic[i]) throw new InvalidDataException("geen delta-index");
            // An index built with other sizes would list chunks that a fresh scan of the old file
            // never produces, so nothing would match.
            if (br.ReadInt32() != MinSize || br.ReadInt32() != AvgSize || br.ReadInt32() != MaxSize)
                throw new InvalidDataException("delta-index met andere knipregels");
            size = br.ReadInt64();
            int n = br.ReadInt32();
            if (n < 0 || size < 0) throw new InvalidDataException("delta-index beschadigd");
            lens = new int[n]; keys = new Key[n];
            long sum = 0;
            for (int i = 0; i < n; i++)
            {
                lens[i] = br.ReadInt32();
                // Capping each length at MaxSize keeps every chunk within the MaxSize buffer Build
                // reads into.
                if (lens[i] <= 0 || lens[i] > MaxSize) throw new InvalidDataException("delta-index beschadigd");
                keys[i].A = br.ReadUInt64(); keys[i].B = br.ReadUInt64();
                sum += lens[i];
            }
            // The lengths must add up to the declared size, which Build uses to size the output.
            if (sum != size) throw new InvalidDataException("delta-index telt niet op");
        }
    }

    static void ReadFull(Stream s, byte[] buf, int len)
    {
        int have = 0;
        // Read can return fewer bytes than asked, so this loops, and it throws if the old file
        // ends early.
        while (have < len) { int n = s.Read(buf, have, len - have); if (n <= 0) throw new EndOfStreamException(); have += n; }
    }

    // Rebuild the new file at outPath from its index: a chunk OLD still has
    // (same SHA-256) is copied OLD -> OUT; every other chunk goes into the
    // inclusive start/end byte ranges that must be fetched, where a range is
    // extended when the gap to the next missing chunk is at most mergeGap.
    // stats receives { reused bytes, fetch bytes }.
    public static long[] Build(string oldPath, string indexPath, string outPath, long mergeGap, long[] stats)
    {
        long size; int[] lens; Key[] keys;
        ReadIndex(indexPath, out size, out lens, out keys);

        var have = new Dictionary<Key, long>(keys.Length);       // -1 = needed, still unseen in OLD
        // Every needed key starts at -1, and chunks repeated in the new file share one entry.
        for (int i = 0; i < keys.Length; i++) have[keys[i]] = -1;
        Scan(oldPath, delegate(long off, int len, Key k)
        {
            long p;
            // Only the first offset in the old file is kept for each key.
            if (have.TryGetValue(k, out p) && p < 0) have[k] = off;
        });

        var ranges = new List<long>();
        long reused = 0, fetch = 0;
        var buf = new byte[MaxSize];
        using (var os = new FileStream(oldPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.RandomAccess))
        using (var ns = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            // Pre-sizing lets chunks be written at any position and leaves holes that Fill writes
            // into later.
            ns.SetLength(size);
            long pos = 0;
            for (int i = 0; i < lens.Length; i++)
            {
                int len = lens[i];
                long off;
                if (have.TryGetValue(keys[i], out off) && off >= 0)
                {
                    os.Position = off; ReadFull(os, buf, len);
                    ns.Position = pos; ns.Write(buf, 0, len);
                    reused += len;
                }
                else
                {
                    int last = ranges.Count - 1;
                    // Ranges are flat start/end pairs, so last indexes the latest end. For
                    // example, a missing chunk at 0 with length 100 gives [0,99]. A next missing
                    // chunk at 300 with length 50 and mergeGap 200 has a gap of 300-99-1 = 200, so
                    // the pair grows to [0,349] and the reused bytes between them are fetched
                    // again.
                    if (last > 0 && pos - ranges[last] - 1 <= mergeGap) ranges[last] = pos + len - 1;
                    else { ranges.Add(pos); ranges.Add(pos + len - 1); }
                    fetch += len;
                }
                pos += len;
            }
        }
        // stats is optional and is left untouched if it is null or shorter than two.
        if (stats != null && stats.Length >= 2) { stats[0] = reused; stats[1] = fetch; }
        return ranges.ToArray();
    }

    public static void Fill(string outPath, long start, long end, string partPath)
    {
        long want = end - start + 1;
        // The part must hold exactly the inclusive range: start 0 and end 349 need 350 bytes.
        if (new FileInfo(partPath).Length != want) throw new InvalidDataException("bereik " + start + "-" + end + " onvolledig");
        using (var ps = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        using (var fs = new FileStream(outPath, FileMode.Open, FileAccess.Write, FileShare.None, 1 << 20))
        {
            fs.Position = start;
            ps.CopyTo(fs, 1 << 20);
        }
    }
}
