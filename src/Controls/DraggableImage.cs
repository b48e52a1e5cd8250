/*
 * Canvas item that shows one picture file, chosen through an open-file dialog or restored from a
 * LabelObject whose Content holds the path. A path chosen in the dialog is absolute; on save it
 * becomes relative when it lies inside DocumentFolder. On load a relative path is resolved against
 * DocumentFolder, with a search of its *_assets subfolders when the file is gone. Paths pass
 * through NormalizeLegacyAssetsPath on the way in and out, and a path that cannot be resolved or
 * decoded shows a drawn placeholder instead of failing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TelneVan.Models;

namespace TelneVan.Controls
{
    public class DraggableImage : DraggableControl
    {
        public string ImagePath { get; private set; }
        public bool AutoPickOnLoad { get; set; } = true;
        public string? DocumentFolder { get; set; }

        /// <summary>
        /// Created by a field initializer, which runs before the base constructor calls
        /// CreateInner, so it already exists when returned there.
        /// </summary>
        private readonly Image _img = new() { Stretch = Stretch.Uniform };

        public DraggableImage() { }

        protected override FrameworkElement CreateInner()
        {
            //Loadedで自動で1回だけダイアログを出す（必要な時だけ）
            Loaded += (s, e) =>
            {
                // Loaded can fire more than once; the prompt only appears while there is no
                // picture, no path and auto-pick is on, and a cancelled dialog leaves auto-pick
                // on, so the next Loaded prompts again.
                if (_img.Source == null && string.IsNullOrWhiteSpace(ImagePath) && AutoPickOnLoad)
                    PickImage();
            };

            // ★ダブルクリックで選択ダイアログ
            // Hooked with handledEventsToo: DraggableControl's preview handler marks a double click
            // handled, and the preview and bubbling events share their event data.
            AddHandler(MouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler((s, e) =>
            {
                if (e.ClickCount == 2)
                {
                    PickImage();
                    e.Handled = true;
                }
            }), true);

            return _img;
        }

        private void PickImage()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                //受け取るのは absolute（保存しない）
                ImagePath = dlg.FileName;
                AutoPickOnLoad = false;
                LoadImageSilently();
            }
        }

        private string? ResolveImageFullPath()
        {
            if (string.IsNullOrWhiteSpace(ImagePath))
                return null;

            try
            {
                // Resolution order: a rooted path is used as is. A relative path joined to
                // DocumentFolder is used if the file exists. Otherwise a same-named file in an
                // assets folder is tried. Otherwise the joined path is returned anyway, and the
                // caller finds it missing and shows the placeholder. Any exception gives null.
                string candidate = NormalizeLegacyAssetsPath(ImagePath);

                // すでに絶対パスならそのまま
                if (System.IO.Path.IsPathRooted(candidate))
                    return System.IO.Path.GetFullPath(candidate);

                // 相対パスで DocumentFolder がある場合
                if (!string.IsNullOrWhiteSpace(DocumentFolder))
                {
                    var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(DocumentFolder, candidate));

                    // まず本来のパスを優先
                    if (System.IO.File.Exists(full))
                        return full;

                    // 旧形式(.lblTorvono.lblTorvono_assets / .lblTorvono_assets)救済
                    var recovered = TryRecoverFromAnyAssetsFolder(DocumentFolder, candidate);
                    if (!string.IsNullOrWhiteSpace(recovered))
                    {
                        // A recovered file rewrites ImagePath, so the next save stores the
                        // recovered location; for example a missing "old_assets\images\logo.png"
                        // found as "shop_assets\images\logo.png" is stored as the latter.
                        ImagePath = NormalizeLegacyAssetsPath(recovered);
                        return System.IO.Path.GetFullPath(System.IO.Path.Combine(DocumentFolder, ImagePath));
                    }

                    // 救済できなくても、見た目上のフルパスは返す（無限リトライを防ぐ）
                    return full;
                }

                // 相対パスだがフォルダ不明 → カレント基準で解決
                return System.IO.Path.GetFullPath(candidate);
            }
            catch
            {
                return null;
            }
        }

        // 旧形式の「～.lblTorvono.lblTorvono_assets\images\xxx」からも
        // フォルダ直下の「～_assets\images\xxx」を見つけて復元する
        private static string? TryRecoverFromAnyAssetsFolder(string documentFolder, string relativeOrName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(documentFolder))
                    return null;

                // Only the file name is kept, so subfolders of the original path are ignored and
                // the first top-level *_assets folder whose images subfolder holds that name wins,
                // in the file system's enumeration order; a missing folder yields null.
                var fileName = System.IO.Path.GetFileName(relativeOrName);
                if (string.IsNullOrWhiteSpace(fileName))
                    return null;

                // doc_assets / doc.lblTorvono_assets / doc.lblTorvono.lblTorvono_assets など全部拾う
                var assetDirs = System.IO.Directory.EnumerateDirectories(
                    documentFolder,
                    "*_assets",
                    System.IO.SearchOption.TopDirectoryOnly);

                foreach (var assetDir in assetDirs)
                {
                    var candidate = System.IO.Path.Combine(assetDir, "images", fileName);
                    if (System.IO.File.Exists(candidate))
                    {
                        return System.IO.Path.GetRelativePath(documentFolder, candidate)
                            .Replace('/', '\\');
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private void LoadImageSilently()
        {
            string? full = ResolveImageFullPath();

            if (string.IsNullOrWhiteSpace(full) || !File.Exists(full))
            {
                _img.Source = CreateMissingPlaceholder();
                return;
            }

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; a file that fails to decode falls through to the placeholder.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(full, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                _img.Source = bmp;
            }
            catch
            {
                _img.Source = CreateMissingPlaceholder();
            }
        }

        public override string GetContentText() => "Image";      // 画像は編集対象なし
        public override void SetContentText(string text) { }

        private static ImageSource CreateMissingPlaceholder()
        {
            // An 80 by 80 white square with a grey border and a red cross, rendered to a new
            // bitmap at 96 DPI on each call.
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1), new Rect(0, 0, 80, 80));
                var pen = new Pen(Brushes.Red, 4);
                dc.DrawLine(pen, new Point(10, 10), new Point(70, 70));
                dc.DrawLine(pen, new Point(70, 10), new Point(10, 70));
            }
            var rtb = new RenderTargetBitmap(80, 80, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }


        public override LabelObject ToLabelObject(double mmToPx)
        {
            return new LabelObject
            {
                Type = "Image",
                Name = DisplayName,
                DataField = DataField,
                Content = MakePortablePathForRecipe(ImagePath),
                X = Canvas.GetLeft(this) / mmToPx,
                Y = Canvas.GetTop(this) / mmToPx,
                Width = Width / mmToPx,
                Height = Height / mmToPx,
                Rotation = this.Rotation,
                ZIndex = Panel.GetZIndex(this)
            };
        }

        //Recipeに保存するパスは文書フォルダ内なら相対パスにして同梱性を担保。
        private string? MakePortablePathForRecipe(string? absoluteOrRelativePath)
        {
            if (string.IsNullOrWhiteSpace(absoluteOrRelativePath)) return null;

            try
            {
                var normalizedPath = NormalizeLegacyAssetsPath(absoluteOrRelativePath);

                // Relative paths pass through only normalized; a rooted path becomes relative when
                // it starts with the document folder, for example
                // "D:\Labels\a_assets\images\x.png" under "D:\Labels" gives
                // "a_assets\images\x.png", and others stay absolute.
                if (!System.IO.Path.IsPathRooted(normalizedPath))
                    return normalizedPath;

                if (!string.IsNullOrWhiteSpace(DocumentFolder))
                {
                    var docRoot = System.IO.Path.GetFullPath(DocumentFolder);
                    var full = System.IO.Path.GetFullPath(normalizedPath);

                    if (full.StartsWith(docRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        return NormalizeLegacyAssetsPath(
                            System.IO.Path.GetRelativePath(docRoot, full).Replace('/', '\\')
                        );
                    }
                }

                return NormalizeLegacyAssetsPath(normalizedPath);
            }
            catch
            {
                return NormalizeLegacyAssetsPath(absoluteOrRelativePath);
            }
        }

        private static string NormalizeLegacyAssetsPath(string? path)
        {
            // Null or whitespace comes back unchanged, so callers can still receive null here.
            if (string.IsNullOrWhiteSpace(path)) return path!;

            // Slashes become backslashes first so the patterns match. The longer doubled segment
            // is replaced before the shorter one: "doc.lblTorvono.lblTorvono_assets\" becomes
            // "doc_assets\", whereas replacing the shorter one first would leave
            // "doc.lblTorvono_assets\". Matching ignores case.
            path = path.Replace('/', '\\');

            // 旧形式: xxx.lblTorvono.lblTorvono_assets\images\file.png
            path = path.Replace(
                ".lblTorvono.lblTorvono_assets\\",
                "_assets\\",
                StringComparison.OrdinalIgnoreCase);

            // 念のため旧短縮も
            path = path.Replace(
                ".lblTorvono_assets\\",
                "_assets\\",
                StringComparison.OrdinalIgnoreCase);

            return path;
        }

        public void SetImagePath(string? path)
        {
            // A blank path clears ImagePath and loads the placeholder; either way the auto-pick
            // prompt is switched off.
            ImagePath = string.IsNullOrWhiteSpace(path) ? null : NormalizeLegacyAssetsPath(path);
            AutoPickOnLoad = false;
            LoadImageSilently();
        }

        public override void FromLabelObject(LabelObject obj, double mmToPx)
        {
            Width = obj.Width * mmToPx;
            Height = obj.Height * mmToPx;
            Canvas.SetLeft(this, obj.X * mmToPx);
            Canvas.SetTop(this, obj.Y * mmToPx);
            this.Rotation = obj.Rotation;
            Panel.SetZIndex(this, obj.ZIndex);
            if (!string.IsNullOrWhiteSpace(obj.Name)) DisplayName = obj.Name!;
            DataField = obj.DataField;
            AutoPickOnLoad = false;
            // Loads at once, so DocumentFolder must already be set for a relative Content to
            // resolve against it rather than the current directory.
            SetImagePath(obj.Content); // ← これで LoadImageSilently() が走る
        }
    }
}
