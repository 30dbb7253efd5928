/*
 * Keeps a package of network IDs and moon files appended to the program's own executable and
 * mirrors it to a per-user folder. The package sits after the normal executable bytes as a
 * versioned blob followed by a 16-byte trailer: the blob length, the CRC-32 of the blob and an
 * 8-byte marker. TryTakePackage finds and verifies that package and BuildPkgBlob writes it.
 * ReadSelfPackage fills the _pkg lists at startup, and SyncInherit then either saves them or, when
 * the exe carries none, restores them from disk. Every change to the package rebuilds the whole
 * executable in memory and hands it to ApplySelfBytes, after which the caller closes the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Clears only the pending moon selection: the picked file, the current packaged moon and
        /// the added list. The package inside the exe and the saved copy on disk stay untouched.
        /// </summary>
        private void ClearMoonPick()
        {
            try
            {
                // Refused while work is running, so the selection cannot change under it.
                if (_running || _checking) { Status("正在干活，等它跑完再清", CWarn); return; }
                // When all four sources are already empty there is nothing to clear, so the user
                // only gets a hint and nothing is saved.
                if (_moonSrc.Length == 0 && _pkgMoon == null && _pkgMoonName.Length == 0 && _pendMoons.Count == 0) {
                    Status("Moon 文件本来就是空的：点右边 ▼ 选一个，没装的点一下装", CInfo);
                    return;
                }
                _moonSrc = "";
                _pkgMoon = null;
                _pkgMoonName = "";
                _pendMoons.Clear();
                UpdateMoonLabel();
                // Saved right away so the cleared choice survives a restart.
                SaveParams();
                Status("Moon 文件已清空：点右边 ▼ 挑一个（已装的直接选，没装的点一下装）", CInfo);
                UpdateSub();
                // Marks the home view for rebuilding only when it is showing and idle, the same
                // condition used at the end of ClearParams.
                if (_homeShown && !_running && !_checking) _homeBuilt = false;
            }
            catch { }
        }

        // 只清网络ID + MOON这两个栏位，其余一律不动

        private void ClearParams()
        {
            // Clears both fields after a confirmation whose default button is No. If the exe
            // carries a package, that package is stripped too and the program restarts.
            if (_running || _checking) { Status("正在干活，等它跑完再清空", CWarn); return; }

            bool haveBundle = false;
            byte[] nb; int blobCut;
            // Probed before the dialog only to word the warning; any read failure counts as having
            // no package.
            try { haveBundle = TryTakePackage(File.ReadAllBytes(Application.ExecutablePath), out nb, out blobCut); } catch { }

            string detail = "网络 ID " + (_netId.Length > 0 ? _netId : "（空）") + "\r\n" +
                            "Moon 文件 " + (_lblMoon != null ? _lblMoon.Text.Trim() : "（空）");
            int extraMoons = _pendMoons.Count;
            int extraNets = _pendNets.Count;
            // The added lists are mentioned when either one is non-empty, so 2 moons and 0 IDs
            // still adds the line.
            if (extraMoons > 0 || extraNets > 0)
                detail += "\r\n另外「已添加」里还有 " + extraMoons + " 个 moon、" + extraNets + " 个网络 ID，也一起清掉";

            DialogResult r = MessageBox.Show(this,
                "确定要清空吗？清空后这两项就都没了：\r\n\r\n" + detail +
                "\r\n\r\n确认后会立刻覆盖保存，下次打开也是空的。" +
                (haveBundle ? "\r\n这个 exe 里已经集成进去的那份也会一起抹掉（程序会重启一次）。" : ""),
                "清空网络ID和MOON", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) { Status("已取消清空：什么都没动", CInfo); return; }

            // Every in-memory copy is reset, the package lists included, so nothing can be saved
            // again from them.
            _netId = ""; _moonSrc = ""; _pkgMoon = null; _pkgMoonName = ""; _pkgNet = "";
            _pkgNets.Clear(); _pkgMoonList.Clear(); _pkgMoonNames.Clear();
            _pendMoons.Clear(); _pendNets.Clear();
            // The saved copy must go too; otherwise a later start without a package would restore
            // it through SyncInherit and LoadInherit.
            ClearInherit(); _fromInherit = false;
            if (_tbNet != null) _tbNet.Text = "";
            _paramErrAt = DateTime.Now;

            UpdateMoonLabel();
            SaveParams();
            Status("已清空并保存：网络 ID 和 moon 文件都空了，自己填或点「选择 moon 文件」选一个", CInfo);
            UpdateSub();
            if (_homeShown && !_running && !_checking) _homeBuilt = false;

            // The exe is read again and its package checked a second time. If the package no
            // longer validates, nothing is rewritten and the program keeps running.
            if (haveBundle)
            {
                try
                {
                    byte[] full = File.ReadAllBytes(Application.ExecutablePath);
                    byte[] nb2; int cut2;
                    if (TryTakePackage(full, out nb2, out cut2))
                    {
                        // Keeping only the first cut bytes drops both the blob and the trailer.
                        // For example, a 1,000,000-byte file with a 300-byte blob keeps 999,684
                        // bytes.
                        byte[] content = new byte[cut2];
                        Array.Copy(full, 0, content, 0, cut2);
                        ApplySelfBytes(content);     // 用块内容重新生成自己 = 抹掉集成块
                        Log("本 exe 里的集成内容已经抹掉，程序马上重启一次", "OK");
                        // Lets the status and log text appear before the form closes for the
                        // helper process.
                        Application.DoEvents();
                        Close();
                    }
                }
                catch (Exception ex) { Log("抹掉 exe 里集成内容失败：" + ex.Message + "（参数已清空，但 exe 里那份还在）", "ERR"); }
            }
        }

        /// <summary>
        /// Returns the bytes of the moon that would be used now: the picked file if it exists,
        /// otherwise the current packaged moon. Returns null when neither is there or reading
        /// fails.
        /// </summary>
        private byte[] CurrentMoonBytes(out string name)
        {
            name = "";
            try
            {
                if (_moonSrc.Length > 0 && File.Exists(_moonSrc)) { name = Path.GetFileName(_moonSrc); return File.ReadAllBytes(_moonSrc); }
                if (_pkgMoon != null && _pkgMoon.Length > 0)
                {
                    // Name fallback chain: with no packaged name and _moonId "abc", the name is
                    // "abc.moon"; with both empty it is "moon.moon".
                    name = _pkgMoonName.Length > 0 ? _pkgMoonName : (_moonId.Length > 0 ? _moonId + ".moon" : "moon.moon");
                    return _pkgMoon;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Standard reflected CRC-32 with an initial value of all ones and a final inversion,
        /// computed bit by bit without a table; the ASCII text "123456789" gives 0xCBF43926. The
        /// writers and TryTakePackage must all use this same routine for packages to validate.
        /// </summary>
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : (crc >> 1);
            }
            return ~crc;
        }

        /// <summary>
        /// Loads the package from the running exe into the _pkg lists and makes its first entries
        /// current. Any exception stops parsing silently and keeps whatever was already added.
        /// </summary>
        private void ReadSelfPackage()
        {
            try
            {
                string exe = Application.ExecutablePath;
                if (!File.Exists(exe)) return;
                byte[] all = File.ReadAllBytes(exe);
                int cut = 0;
                byte[] blob;
                if (!TryTakePackage(all, out blob, out cut)) return;

                int r = 0;
                // A usable blob needs at least the version byte plus one more byte.
                if (blob.Length < 2) return;
                // The first byte selects the layout: 2 holds lists, and 1 holds a single ID and a
                // single moon. Any other value is ignored.
                int ver = blob[r++];
                if (ver == 2)
                {
                    int nn = BitConverter.ToUInt16(blob, r); r += 2;
                    for (int i = 0; i < nn; i++)
                    {
                        int nl = BitConverter.ToUInt16(blob, r); r += 2;
                        string s = Encoding.ASCII.GetString(blob, r, nl); r += nl;
                        s = s.Trim();
                        // Only 16-character IDs are kept and duplicates are dropped, so the list
                        // can end up shorter than the stored count.
                        if (s.Length == 16 && !_pkgNets.Contains(s)) _pkgNets.Add(s);
                    }
                    int nm = BitConverter.ToUInt16(blob, r); r += 2;
                    for (int i = 0; i < nm; i++)
                    {
                        int nl = BitConverter.ToUInt16(blob, r); r += 2;
                        string name = nl > 0 ? Encoding.UTF8.GetString(blob, r, nl) : "";
                        r += nl;
                        // The moon data length is 32-bit while names and counts are 16-bit,
                        // matching BuildPkgBlob.
                        int mlen = BitConverter.ToInt32(blob, r); r += 4;
                        byte[] data = null;
                        if (mlen > 0)
                        {
                            // A moon whose length runs past the end of the blob ends the moon
                            // loop; earlier moons are kept.
                            if (r + mlen > blob.Length) break;
                            data = new byte[mlen];
                            Array.Copy(blob, r, data, 0, mlen); r += mlen;
                        }
                        // Empty moons are skipped as a pair, so names and data stay aligned index
                        // for index.
                        if (data != null && data.Length > 0)
                        {
                            _pkgMoonList.Add(data);
                            _pkgMoonNames.Add(name.Length > 0 ? name : ("moon" + (_pkgMoonList.Count + 1) + ".moon"));
                        }
                    }
                    // In version 2 the first ID overwrites the network ID field unconditionally,
                    // unlike LoadInherit, which only fills it when empty.
                    if (_pkgNets.Count > 0) { _pkgNet = _pkgNets[0]; _netId = _pkgNet; }
                    if (_pkgMoonList.Count > 0) { _pkgMoon = _pkgMoonList[0]; _pkgMoonName = _pkgMoonNames[0]; }
                    return;
                }
                // Version 1 layout: the ID, the file name and the moon data, each behind its own
                // length field.
                if (ver != 1) return;

                int nl1 = BitConverter.ToUInt16(blob, r); r += 2;
                string net = Encoding.ASCII.GetString(blob, r, nl1); r += nl1;
                int fl1 = BitConverter.ToUInt16(blob, r); r += 2;
                string mname = Encoding.UTF8.GetString(blob, r, fl1); r += fl1;
                int ml1 = BitConverter.ToInt32(blob, r); r += 4;
                byte[] mdata = null;
                if (ml1 > 0)
                {
                    if (r + ml1 > blob.Length) return;
                    mdata = new byte[ml1];
                    Array.Copy(blob, r, mdata, 0, ml1);
                }
                // Here the ID is taken as stored even when it is not 16 characters long; it only
                // enters the list when it is.
                _pkgNet = net; _pkgMoon = mdata; _pkgMoonName = mname;
                _netId = net;
                if (net.Length == 16 && !_pkgNets.Contains(net)) _pkgNets.Add(net);
                if (mdata != null && mdata.Length > 0) { _pkgMoonList.Add(mdata); _pkgMoonNames.Add(mname.Length > 0 ? mname : "moon.moon"); }
            }
            catch { }
        }

        /// <summary>
        /// Returns the per-user local application data folder plus two fixed subfolders;
        /// SaveInherit, LoadInherit and ClearInherit all work on it.
        /// </summary>
        private static string InheritDir()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup"), "inherit");
        }

        /// <summary>
        /// Has to run after ReadSelfPackage: a non-empty package is mirrored to disk, and an empty
        /// one triggers a restore from the last mirror.
        /// </summary>
        private void SyncInherit()
        {
            try
            {
                // Any packaged ID or moon wins over the saved copy, which is then overwritten.
                if (_pkgNets.Count > 0 || _pkgMoonList.Count > 0) { SaveInherit(); }
                else if (LoadInherit()) { LogFileOnly("这个 exe 没带集成块，已沿用上次保存的配置：网络 ID " + _pkgNet + "，moon " + _pkgMoonName, "INFO"); }
            }
            catch { }
        }

        /// <summary>
        /// Writes net.txt with one ID per line, and writes each packaged moon as its own file.
        /// </summary>
        private void SaveInherit()
        {
            try
            {
                string d = InheritDir();
                Directory.CreateDirectory(d);
                // The moons folder is recreated empty so that moons removed from the package do
                // not linger in the copy.
                string md = Path.Combine(d, "moons"); if (Directory.Exists(md)) Directory.Delete(md, true);
                Directory.CreateDirectory(md);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < _pkgNets.Count; i++) sb.Append(_pkgNets[i] + "\r\n");
                File.WriteAllText(Path.Combine(d, "net.txt"), sb.ToString(), Encoding.ASCII);
                for (int i = 0; i < _pkgMoonList.Count; i++)
                {
                    // When names are fewer than data entries, or a name is empty, the name falls
                    // back to moon1.moon, moon2.moon and so on by position.
                    string nm = (i < _pkgMoonNames.Count && _pkgMoonNames[i].Length > 0) ? _pkgMoonNames[i] : ("moon" + (i + 1) + ".moon");
                    // Only the last path segment is kept, so every file lands directly in the
                    // moons folder. Two entries with the same name end up as one file, and the
                    // last one written wins.
                    nm = Path.GetFileName(nm); if (nm.Length == 0) nm = "moon" + (i + 1) + ".moon";
                    File.WriteAllBytes(Path.Combine(md, nm), _pkgMoonList[i]);
                }
                LogFileOnly("已把集成块里的配置在本机存一份：" + (_pkgNets.Count > 0 ? _pkgNets[0] : "无网络 ID") + "，moon " + (_pkgMoonNames.Count > 0 ? _pkgMoonNames[0] : "无"), "INFO");
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the package lists from the saved copy. Returns true only when at least one new
        /// ID or moon was added, and sets _fromInherit in that case.
        /// </summary>
        private bool LoadInherit()
        {
            try
            {
                string d = InheritDir();
                if (!Directory.Exists(d)) return false;
                bool got = false;
                string netFile = Path.Combine(d, "net.txt");
                if (File.Exists(netFile))
                {
                    foreach (string ln in File.ReadAllLines(netFile))
                    {
                        string v = CleanHex(ln.Trim());
                        // Applies the same 16-character rule and duplicate check as
                        // ReadSelfPackage.
                        if (v.Length == 16 && !_pkgNets.Contains(v)) { _pkgNets.Add(v); got = true; }
                    }
                }
                string md = Path.Combine(d, "moons");
                if (Directory.Exists(md))
                {
                    // Sorted case-insensitively so the same files always give the same first moon,
                    // which becomes current.
                    string[] files = Directory.GetFiles(md, "*.moon"); Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < files.Length; i++)
                    {
                        byte[] data = File.ReadAllBytes(files[i]);
                        // Empty files are skipped, which keeps data and names aligned.
                        if (data.Length > 0) { _pkgMoonList.Add(data); _pkgMoonNames.Add(Path.GetFileName(files[i])); got = true; }
                    }
                }
                // An ID already in the field is kept; the saved ID only fills an empty field.
                if (_pkgNets.Count > 0) { _pkgNet = _pkgNets[0]; if (_netId.Length == 0) _netId = _pkgNet; }
                if (_pkgMoonList.Count > 0) { _pkgMoon = _pkgMoonList[0]; _pkgMoonName = _pkgMoonNames[0]; }
                if (got) _fromInherit = true;
                return got;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the whole saved copy and ignores any failure.
        /// </summary>
        private void ClearInherit()
        {
            try { string d = InheritDir(); if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
        }

        /// <summary>
        /// Copies this exe's package onto another executable file, replacing any package that file
        /// already carries, and rewrites the file in place.
        /// </summary>
        private void CarryPackageTo(string newExe)
        {
            try
            {
                if (!File.Exists(newExe)) return;
                byte[] mine = File.ReadAllBytes(Application.ExecutablePath);
                byte[] blob; int cut;
                // Without a valid package of its own, this exe has nothing to carry, so newExe is
                // left as it is.
                if (!TryTakePackage(mine, out blob, out cut)) return;
                byte[] orig = File.ReadAllBytes(newExe);
                byte[] nb; int origCut;
                // The target's own package is cut off first; without one, its whole length counts
                // as content. For example, a 500,000-byte target and a 200-byte blob give 500,216
                // bytes.
                int origLen = TryTakePackage(orig, out nb, out origCut) ? origCut : orig.Length;
                if (origLen <= 0 || origLen > orig.Length) return;
                byte[] patched = new byte[origLen + blob.Length + 16];
                Array.Copy(orig, 0, patched, 0, origLen);
                Array.Copy(blob, 0, patched, origLen, blob.Length);
                // The trailer order matches TryTakePackage: the length at -16, the CRC at -12 and
                // the marker in the last 8 bytes.
                Array.Copy(BitConverter.GetBytes(blob.Length), 0, patched, origLen + blob.Length, 4);
                Array.Copy(BitConverter.GetBytes(Crc32(blob)), 0, patched, origLen + blob.Length + 4, 4);
                Array.Copy(PkgMagic, 0, patched, origLen + blob.Length + 8, 8);
                using (FileStream fs = new FileStream(newExe, FileMode.Create, FileAccess.Write, FileShare.None))
                    fs.Write(patched, 0, patched.Length);
                // The log lists the in-memory lists, not the bytes just copied.
                int nNets = _pkgNets.Count, nMoons = _pkgMoonList.Count;
                string nl = ""; for (int i = 0; i < nNets; i++) nl += (i > 0 ? "、" : "") + _pkgNets[i];
                string ml = ""; for (int i = 0; i < nMoons; i++) ml += (i > 0 ? "、" : "") + _pkgMoonNames[i];
                Log("已把本机配置一起写进新版本：网络 ID " + (nNets > 0 ? nl + "（" + nNets + " 个）" : "（无）") + "，moon 文件 " + (nMoons > 0 ? ml + "（" + nMoons + " 个）" : "（无）") + " —— 升级后不用重填", "OK");
            }
            catch (Exception ex)
            {
                // Reported only as a warning; nothing is rethrown to the caller.
                Log("把网络 ID / moon 搬进新版本时出错：" + ex.Message + "（新版能装，但这两栏要重新选一次）", "WARN");
            }
        }

        /// <summary>
        /// Finds and verifies the appended package: the marker must be at the very end, with the
        /// length and CRC before it. On success, blob holds the package and cut is where it begins.
        /// On failure, blob is null and cut stays at all.Length, so the whole array counts as
        /// content.
        /// </summary>
        private static bool TryTakePackage(byte[] all, out byte[] blob, out int cut)
        {
            blob = null; cut = all.Length;
            try
            {
                if (all.Length < 16) return false;
                for (int i = 0; i < 8; i++) if (all[all.Length - 8 + i] != PkgMagic[i]) return false;
                int blen = BitConverter.ToInt32(all, all.Length - 16);
                uint crc = BitConverter.ToUInt32(all, all.Length - 12);
                // The length must be positive and must fit before the trailer.
                if (blen <= 0 || blen > all.Length - 16) return false;
                // For example, with 1000 bytes and a length of 84: the blob is bytes 900–983, the
                // length sits at 984, the CRC at 988 and the marker at 992, so cut = 900.
                int c = all.Length - 16 - blen;
                blob = new byte[blen];
                Array.Copy(all, c, blob, 0, blen);
                // A CRC mismatch is treated the same as having no package at all.
                if (Crc32(blob) != crc) { blob = null; return false; }
                cut = c;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes content next to the exe as a ".new" file and launches a temporary copy of this
        /// exe with the target path, the new file and this process ID. The running exe is not
        /// changed here, so callers close the form right after this call.
        /// </summary>
        private void ApplySelfBytes(byte[] content)
        {
            string me = Application.ExecutablePath;
            string newPath = me + ".new";
            using (FileStream fs = new FileStream(newPath, FileMode.Create, FileAccess.Write))
                fs.Write(content, 0, content.Length);
            // 先把 me 拷成一个临时副本再启动它，由副本在 --applybundle 分支里替换原 exe
            string self = Path.Combine(Path.GetTempPath(), "talsanix-bundle-apply.exe");
            try { File.Copy(me, self, true); }
            catch { self = Path.Combine(Path.GetTempPath(), "talsanix-bundle-apply-" + DateTime.Now.ToString("HHmmss") + ".exe"); File.Copy(me, self, true); }
            ProcessStartInfo si = new ProcessStartInfo(self,
                "--applybundle \"" + me + "\" \"" + newPath + "\" " + Process.GetCurrentProcess().Id);
            si.UseShellExecute = false; si.CreateNoWindow = true; si.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(si);
        }

        /// <summary>
        /// Builds a version-2 blob: the version byte, a ushort ID count, then each ID as a ushort
        /// length plus ASCII bytes. Next come a ushort moon count and, for each moon, a ushort name
        /// length, the UTF-8 name, an int32 data length and the data. Counts and name lengths are
        /// cast to ushort. For example, one 16-character ID and no moons give 1+2+2+16+2 = 23
        /// bytes.
        /// </summary>
        private static byte[] BuildPkgBlob(List<string> nets, List<byte[]> datas, List<string> names)
        {
            using (MemoryStream bms = new MemoryStream())
            {
                bms.WriteByte(2);
                bms.Write(BitConverter.GetBytes((ushort)nets.Count), 0, 2);
                for (int i = 0; i < nets.Count; i++)
                {
                    byte[] nb = Encoding.ASCII.GetBytes(nets[i]);
                    bms.Write(BitConverter.GetBytes((ushort)nb.Length), 0, 2);
                    bms.Write(nb, 0, nb.Length);
                }
                bms.Write(BitConverter.GetBytes((ushort)datas.Count), 0, 2);
                for (int i = 0; i < datas.Count; i++)
                {
                    // Missing names become moon1.moon, moon2.moon and so on by position, so the
                    // names list may be shorter than datas.
                    byte[] fn = Encoding.UTF8.GetBytes(i < names.Count ? names[i] : ("moon" + (i + 1) + ".moon"));
                    bms.Write(BitConverter.GetBytes((ushort)fn.Length), 0, 2);
                    bms.Write(fn, 0, fn.Length);
                    bms.Write(BitConverter.GetBytes(datas[i].Length), 0, 4);
                    bms.Write(datas[i], 0, datas[i].Length);
                }
                return bms.ToArray();
            }
        }

        /// <summary>
        /// Replaces the package in this exe with one built from the given lists. The result only
        /// takes effect through ApplySelfBytes, so the caller must close the form afterwards.
        /// </summary>
        private void WriteSelfWithPkg(List<string> nets, List<byte[]> datas, List<string> names)
        {
            byte[] mine = File.ReadAllBytes(Application.ExecutablePath);
            byte[] curBlob; int cut;
            byte[] content;
            if (TryTakePackage(mine, out curBlob, out cut))
            {
                content = new byte[cut];   // 把旧的集成块从内容里拿掉再重建
                Array.Copy(mine, content, cut);
            }
            else
            {
                // With no valid package, the whole file is content and the new package is simply
                // appended.
                content = mine;
            }
            byte[] newBlob = BuildPkgBlob(nets, datas, names);
            // The 16 extra bytes hold the trailer, in the same layout that TryTakePackage reads.
            byte[] fresh = new byte[content.Length + newBlob.Length + 16];
            Array.Copy(content, 0, fresh, 0, content.Length);
            Array.Copy(newBlob, 0, fresh, content.Length, newBlob.Length);
            Array.Copy(BitConverter.GetBytes(newBlob.Length), 0, fresh, content.Length + newBlob.Length, 4);
            Array.Copy(BitConverter.GetBytes(Crc32(newBlob)), 0, fresh, content.Length + newBlob.Length + 4, 4);
            Array.Copy(PkgMagic, 0, fresh, content.Length + newBlob.Length + 8, 8);
            // 不再直接覆盖自己（Windows 锁住正在运行的 exe），交给独立进程做
            ApplySelfBytes(fresh);
        }

        /// <summary>
        /// Removes one packaged ID by rewriting the exe. The lists are copied so the in-memory
        /// package stays as it was if the user cancels or the write fails.
        /// </summary>
        private void RemovePkgNet(int idx)
        {
            if (_running || _checking) { Status("正在干活，等它跑完再改", CWarn); return; }
            if (idx < 0 || idx >= _pkgNets.Count) return;
            string del = _pkgNets[idx];
            List<string> nets = new List<string>(_pkgNets);
            List<byte[]> datas = new List<byte[]>(_pkgMoonList);
            List<string> names = new List<string>(_pkgMoonNames);
            nets.RemoveAt(idx);
            // Removing the last item would leave an empty package, so that case is sent to
            // ClearParams instead.
            if (nets.Count == 0 && datas.Count == 0) { Status("这是集成块里最后一项 —— 用「清空网络ID和MOON」把整块一次抹干净", CWarn); return; }
            DialogResult dr = MessageBox.Show(this,
                "要从这个 exe 里删掉集成的网络 ID 吗？\r\n\r\n" + del +
                "\r\n\r\n删完程序重启一次；本机已经加入的网络不会被退出，只是这个 exe 不再带着它。",
                "删除 exe 里集成的网络 ID", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (dr != DialogResult.Yes) { Status("已取消：exe 里什么都没动", CInfo); return; }
            try
            {
                Log("从 exe 集成块里删掉网络 ID " + del, "INFO");
                // On success the form closes and the helper process takes over; the shortened
                // package is read on the next start.
                WriteSelfWithPkg(nets, datas, names);
                Status("已从 exe 里删掉 " + del + "，程序马上重启一次", COk);
                Application.DoEvents();
                Close();
            }
            catch (Exception ex) { Status("改 exe 失败：" + ex.Message.Split('\n')[0], CErr); }
        }

        /// <summary>
        /// Same flow as RemovePkgNet, but for a moon. The name list can be shorter than the data
        /// list, so both the label and the removal check the index first.
        /// </summary>
        private void RemovePkgMoon(int idx)
        {
            if (_running || _checking) { Status("正在干活，等它跑完再改", CWarn); return; }
            if (idx < 0 || idx >= _pkgMoonList.Count) return;
            string del = (idx < _pkgMoonNames.Count) ? _pkgMoonNames[idx] : ("moon" + (idx + 1) + ".moon");
            List<string> nets = new List<string>(_pkgNets);
            List<byte[]> datas = new List<byte[]>(_pkgMoonList);
            List<string> names = new List<string>(_pkgMoonNames);
            datas.RemoveAt(idx);
            if (idx < names.Count) names.RemoveAt(idx);
            // Same last-item rule as RemovePkgNet.
            if (nets.Count == 0 && datas.Count == 0) { Status("这是集成块里最后一项 —— 用「清空网络ID和MOON」把整块一次抹干净", CWarn); return; }
            DialogResult dr = MessageBox.Show(this,
                "要从这个 exe 里删掉集成的 moon 吗？\r\n\r\n" + del +
                "\r\n\r\n删完程序重启一次；已经装进 moons.d 的那个文件不会被删。",
                "删除 exe 里集成的 moon", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (dr != DialogResult.Yes) { Status("已取消：exe 里什么都没动", CInfo); return; }
            try
            {
                Log("从 exe 集成块里删掉 moon " + del, "INFO");
                WriteSelfWithPkg(nets, datas, names);
                Status("已从 exe 里删掉 " + del + "，程序马上重启一次", COk);
                Application.DoEvents();
                Close();
            }
            catch (Exception ex) { Status("改 exe 失败：" + ex.Message.Split('\n')[0], CErr); }
        }

        /// <summary>
        /// Packs the field's ID, the added IDs and the moons into a fresh package on this exe, then
        /// restarts.
        /// </summary>
        private void BuildBundle()
        {
            if (_running || _checking) { Status("正在干活，等它跑完再集成", CWarn); return; }
            // Stops here when the fields do not validate.
            if (!ReadParamsFromUi(true)) return;

            List<string> nets = new List<string>();
            // Only a 16-character ID from the field is used. Added IDs follow without duplicates,
            // so the field's ID comes first whenever it is present.
            if (_netId.Length == 16) nets.Add(_netId);
            for (int i = 0; i < _pendNets.Count; i++) { if (!nets.Contains(_pendNets[i])) nets.Add(_pendNets[i]); }
            if (nets.Count == 0) { Status("先生成/填好网络 ID（16 位）再集成", CErr); return; }

            List<string> names = new List<string>();
            List<byte[]> datas = new List<byte[]>();
            for (int i = 0; i < _pendMoons.Count; i++)
            {
                // Missing or unreadable added files are skipped silently.
                try { if (!File.Exists(_pendMoons[i])) continue; datas.Add(File.ReadAllBytes(_pendMoons[i])); names.Add(Path.GetFileName(_pendMoons[i])); }
                catch { }
            }
            // The current moon is used only when no added moon could be read, so it is never mixed
            // with added ones.
            if (datas.Count == 0)
            {
                string bn; byte[] bd = CurrentMoonBytes(out bn);
                if (bd != null && bd.Length > 0) { datas.Add(bd); names.Add(bn.Length > 0 ? bn : "moon.moon"); }
            }
            // A package without moons is still written; this flag only changes the messages.
            bool moonOk = datas.Count > 0;

            try
            {
                // 1) 把当前自己（已带旧集成块）先把块拿掉，得到真正干净的 exe 壳
                byte[] mine = File.ReadAllBytes(Application.ExecutablePath);
                byte[] curBlob; int cut;
                byte[] content;
                if (TryTakePackage(mine, out curBlob, out cut))
                {
                    content = new byte[cut];
                    Array.Copy(mine, content, cut);
                }
                else
                {
                    content = mine;      // 自己本来就是干净的 exe
                }

                // 2) 构造新集成块
                byte[] newBlob = BuildPkgBlob(nets, datas, names);

                // 3) 壳 + 新块 + 尾巴，写成一份新 exe
                byte[] fresh = new byte[content.Length + newBlob.Length + 16];
                Array.Copy(content, 0, fresh, 0, content.Length);
                Array.Copy(newBlob, 0, fresh, content.Length, newBlob.Length);
                Array.Copy(BitConverter.GetBytes(newBlob.Length), 0, fresh, content.Length + newBlob.Length, 4);
                Array.Copy(BitConverter.GetBytes(Crc32(newBlob)), 0, fresh, content.Length + newBlob.Length + 4, 4);
                Array.Copy(PkgMagic, 0, fresh, content.Length + newBlob.Length + 8, 8);
                // 在配置目录旁写一份小清单：这次集成了哪些网络 ID 和 moon
                try
                {
                    // The list file is written next to the config file: the IDs, a "--" line, then
                    // the moon names. A failure here does not stop the bundling.
                    string cd = Path.GetDirectoryName(_cfgFile);
                    if (!string.IsNullOrEmpty(cd))
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < nets.Count; i++) sb.Append(nets[i] + "\r\n");
                        sb.Append("--\r\n");
                        for (int i = 0; i < names.Count; i++) sb.Append(names[i] + "\r\n");
                        File.WriteAllText(Path.Combine(cd, "justbundled.txt"), sb.ToString(), Encoding.UTF8);
                    }
                }
                catch { }

                // 交给独立进程去"替换自己"（Windows 会锁住正在运行的 exe）
                ApplySelfBytes(fresh);
                string nl = ""; for (int i = 0; i < nets.Count; i++) nl += (i > 0 ? "、" : "") + nets[i];
                string ml = ""; for (int i = 0; i < names.Count; i++) ml += (i > 0 ? "、" : "") + names[i];
                if (moonOk)
                {
                    Log("已写进本 exe：网络 ID " + nets.Count + " 个（" + nl + "），moon 文件 " + datas.Count + " 个（" + ml + "）", "OK");
                    Status("已集成到本 exe：网络 ID " + nets.Count + " 个、moon " + datas.Count + " 个都进去了，程序马上重启一次…", COk);
                }
                else
                {
                    Log("已写进本 exe：网络 ID " + nets.Count + " 个（" + nl + "），没有 moon（「已添加」和参数栏都是空的）", "WARN");
                    Status("已集成到本 exe：网络 ID " + nets.Count + " 个，但没有 moon 可集成；程序马上重启一次…", COk);
                }
                Application.DoEvents();
                Close();
            }
            catch (Exception ex)
            {
                // Deletes the ".new" file that ApplySelfBytes may already have written before a
                // later step threw.
                try { if (File.Exists(Application.ExecutablePath + ".new")) File.Delete(Application.ExecutablePath + ".new"); } catch { }
                Log("集成失败：" + ex.Message, "ERR");
                Status("集成失败：" + ex.Message + (ex is UnauthorizedAccessException ? "（这个目录没写权限，把 exe 挪到桌面或 D 盘再试）" : ""), CErr);
            }
        }

        /// <summary>
        /// Reports the client's bitness from the two executables in dataDir. The 64-bit name is
        /// checked first and its PE header decides the result; the 32-bit name counts by its
        /// presence alone. Returns an empty string when neither file exists.
        /// </summary>
        private static string DetectArch(string dataDir)
        {
            try
            {
                if (string.IsNullOrEmpty(dataDir)) return "";
                string x64 = Path.Combine(dataDir, "zerotier-one_x64.exe");
                string x86 = Path.Combine(dataDir, "zerotier-one_x86.exe");
                // If the header cannot be read, the file name alone gives "64 位".
                if (File.Exists(x64)) { string a = PeArch(x64); return a.Length > 0 ? a : "64 位"; }
                if (File.Exists(x86)) return "32 位";
            }
            catch { }
            return "";
        }

        // 读 PE 头里的机器型号
        private static string PeArch(string path)
        {
            // Returns an empty string for anything that is not a readable PE image, or that has a
            // machine type other than the three listed.
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Files under 1024 bytes are rejected before any header is read.
                    if (fs.Length < 1024) return "";
                    // In the PE format, the 32-bit value at offset 0x3C is the file offset of the
                    // PE signature, and the machine field follows that signature directly.
                    fs.Position = 0x3C;
                    int e = br.ReadInt32();
                    // The offset must leave room for the 4-byte signature and the 2-byte machine
                    // field.
                    if (e <= 0 || e + 6 > fs.Length) return "";
                    fs.Position = e;
                    if (br.ReadUInt32() != 0x00004550) return "";
                    ushort m = br.ReadUInt16();
                    if (m == 0x8664) return "64 位";
                    if (m == 0x014C) return "32 位";
                    if (m == 0xAA64) return "ARM64";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Compares a file with a buffer byte for byte. Returns false for a null buffer, a missing
        /// file, different lengths or a read error.
        /// </summary>
        private static bool SameBytes(string path, byte[] b)
        {
            try
            {
                if (b == null || !File.Exists(path)) return false;
                byte[] a = File.ReadAllBytes(path);
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first .moon file in the data directory's moons.d folder, in default sorted
        /// order, or an empty string when there is none.
        /// </summary>
        private string AnyMoonFile()
        {
            try
            {
                if (string.IsNullOrEmpty(_dataDir)) return "";
                string md = Path.Combine(_dataDir, "moons.d");
                if (!Directory.Exists(md)) return "";
                string[] fs = Directory.GetFiles(md, "*.moon");
                if (fs == null || fs.Length == 0) return "";
                Array.Sort(fs);
                return fs[0];
            }
            catch { }
            return "";
        }
    }
}
