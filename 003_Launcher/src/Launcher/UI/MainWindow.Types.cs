/*
 * Holds the small types the main window uses: feed rows coloured by status, and per-file download
 * lanes that notify bindings of changes. There is also a result record for background update and
 * check work, and the Linux self-update metadata read from a JSON document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;

namespace Outbreak.Launcher;

public partial class MainWindow : Window, ILauncherUi
{
    /// <summary>строка ленты: пункт и подробность, цвет по статусу</summary>
    public sealed class FeedRow
    {
        public FeedRow(string status, string item, string detail)
        {
            // Only the item goes through localization; the detail text is shown as given.
            Total = Loc.T(item) + ": " + detail;
            // Four status strings pick the good, error or warning brush; any other status,
            // including null, gets the dim brush.
            Tone = status == "готово" ? BrushGood
                : status == "ошибка" ? BrushErr
                : status == "нет" || status == "проверка" ? BrushWarn
                : BrushDim;
        }

        public string Total { get; }
        public IBrush Tone { get; }
    }

    /// <summary>полоса загрузки одного файла</summary>
    public sealed class LaneVm : INotifyPropertyChanged
    {
        private string _label = "";
        private bool _selected;
        private int _percent;
        private bool _isActive;
        private string _right = "";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Label, Percent, IsActive and Right change only through Update; Selected is the one
        /// property that outside code can set.
        /// </summary>
        public string Label { get { return _label; } private set { Set(ref _label, value); } }
        public bool Selected { get { return _selected; } set { Set(ref _selected, value); } }
        public int Percent { get { return _percent; } private set { Set(ref _percent, value); } }
        public bool IsActive { get { return _isActive; } private set { Set(ref _isActive, value); } }
        public string Right { get { return _right; } private set { Set(ref _right, value); } }

        /// <summary>
        /// The percent is clamped to 0..100 with a divisor of at least 1. For done 512 and total
        /// 2048 it gives 25; total 0 gives 0% and an inactive lane.
        /// </summary>
        public void Update(string name, long done, long total)
        {
            Label = name ?? "";
            Percent = (int)Math.Min(100L, Math.Max(0L, done) * 100L / Math.Max(1L, total));
            // A lane stays active until done reaches total, and the right-hand size text appears
            // only once it is complete.
            IsActive = done < total;
            Right = IsActive ? "" : LauncherSelfUpdateCore.FormatBytes(total);
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change, with the property name filled in by
        /// CallerMemberName, so unchanged updates don't trigger bindings.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>итог фоновой работы (обновить / проверить)</summary>
    private sealed class GateResult
    {
        public bool Cancelled, GameRunning, PackOk;
        public int ContentRevision, JournalRevision, DownloadCount, LockedNext;
    }

    /// <summary>самообновление на Linux: /get/api.json, объект "linux"</summary>
    internal sealed class LinuxGetMeta
    {
        public string Version, ZipLeaf, ZipSha256, BinLeaf, BinSha256, AppImageLeaf, AppImageSha256;
        public long ZipBytes, BinBytes, AppImageBytes;
        public bool Ready;

        // {"version":…, "linux":{"zip","sha256","bytes","bin","binSha256","binBytes","appImage","appImageSha256","appImageBytes"}}
        public static LinuxGetMeta Parse(string json)
        {
            Dictionary<string, object> o = BTO_MiniJson.AsObject(BTO_MiniJson.Parse(json));
            object lo = null;
            // With no "linux" object the method returns null rather than a half-filled instance.
            Dictionary<string, object> l = o != null && o.TryGetValue("linux", out lo) ? BTO_MiniJson.AsObject(lo) : null;
            if (l == null) return null;
            // Leaf names may stay null. Hashes are trimmed and lowercased, and a missing size
            // becomes 0.
            LinuxGetMeta m = new LinuxGetMeta
            {
                Version = (BTO_MiniJson.Str(o, "version") ?? "").Trim(),
                ZipLeaf = BTO_MiniJson.Str(l, "zip"),
                ZipSha256 = (BTO_MiniJson.Str(l, "sha256") ?? "").Trim().ToLowerInvariant(),
                ZipBytes = BTO_MiniJson.Num(l, "bytes", 0),
                BinLeaf = BTO_MiniJson.Str(l, "bin"),
                BinSha256 = (BTO_MiniJson.Str(l, "binSha256") ?? "").Trim().ToLowerInvariant(),
                BinBytes = BTO_MiniJson.Num(l, "binBytes", 0),
                AppImageLeaf = BTO_MiniJson.Str(l, "appImage"),
                AppImageSha256 = (BTO_MiniJson.Str(l, "appImageSha256") ?? "").Trim().ToLowerInvariant(),
                AppImageBytes = BTO_MiniJson.Num(l, "appImageBytes", 0),
            };
            // as on Windows: a version and the zip's sha256
            m.Ready = LauncherSelfUpdateCore.IsSha256Hex(m.ZipSha256) && m.Version.Length > 0 && m.Version != "?";
            // Returned even when Ready is false, so a present but incomplete entry stays
            // distinguishable from a missing one (null).
            return m;
        }
    }
}
