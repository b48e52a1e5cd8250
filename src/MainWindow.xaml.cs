/*
 * Runs the main window of a label designer. It wires the toolbox, property panel, control list and
 * data panel to the Designer canvas, and it handles the new, open, save, close, print, zoom and
 * keyboard commands. Document state sits in a few fields: the current file path and the
 * _isDirty/_hasUserEdits pair. MarkDirty sets that pair only while _suppressDirtyEvents is false
 * and only after _dirtyArmed has turned true at application idle. Startup, loading and resetting
 * suppress and disarm tracking, then call MarkClean and re-arm, so programmatic setup never counts
 * as an edit. Saving copies referenced images into a per-label "<base>_assets\images" folder and
 * rewrites their paths. Each successful save or open moves the file to the front of a recent-files
 * list kept in the user's application data folder, and commands that would discard work first go
 * through EnsureSavedOrCancel.
 */
#nullable disable
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using TelneVan.Controls;
using TelneVan.Licensing;
using TelneVan.Models;
using TelneVan.Services;
using TelneVan.Views;

namespace TelneVan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set while code itself changes LstControls.SelectedItem, so LstControls_SelectionChanged
        /// does not push that change back into the Designer's selection.
        /// </summary>
        private bool _suppressListSelection;
        /// <summary>
        /// Upper bound on _recentFiles, applied both when reading the store file and after
        /// AddRecentFile inserts an entry.
        /// </summary>
        private const int MaxRecentFiles = 10;
        private string? _currentFilePath;
        /// <summary>
        /// True while Designer_ZoomChanged moves the slider, so that ZoomSlider_ValueChanged
        /// ignores the change instead of calling SetZoom a second time.
        /// </summary>
        private bool _updatingZoomControls = false;
        /// <summary>
        /// The title shows "*", and the close/open/print prompts appear, only when both _isDirty
        /// and _hasUserEdits are true; MarkDirty sets both and MarkClean clears both.
        /// </summary>
        private bool _isDirty;
        private bool _hasUserEdits;
        /// <summary>
        /// Held true around programmatic changes (startup defaults, load, reset), so events raised
        /// by those changes never reach the dirty flags.
        /// </summary>
        private bool _suppressDirtyEvents;
        private bool _dirtyArmed;  // becomes true after initial load is complete

        /// <summary>
        /// Store file with one full path per line; LoadRecentFilesFromDisk reads it and
        /// SaveRecentFilesToDisk rewrites it whole.
        /// </summary>
        private string RecentFilesStorePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LaxbelDesigner",
                "recent-files.txt");

        private readonly List<string> _recentFiles = new();
        /// <summary>
        /// One data service shared with the data panel; its column and record events drive the
        /// property panel's column list and the values the Designer fills into bound controls.
        /// </summary>
        private readonly DataIntegrationService _dataService = new();

        public MainWindow()
        {
            InitializeComponent();
            PreviewKeyDown += MainWindow_PreviewKeyDown;

            Closing += MainWindow_Closing;

            // Tracking is armed only after the window has loaded and the dispatcher goes idle, so
            // layout and binding work during the first render does not count as an edit.
            Loaded += (_, __) => { ArmDirtyTrackingLater(); };

            DataIntegrationPanel.DataService = _dataService;
            PropertyPanel.UpdateDataColumns(_dataService.Columns);
            _dataService.DataSetChanged += DataService_DataSetChanged;
            _dataService.CurrentRecordChanged += DataService_CurrentRecordChanged;

            // Toolbox requests are forwarded one-to-one to the Designer's Arm methods; these
            // handlers do not mark the document dirty themselves.
            Toolbox.AddTextRequested += (s, e) => Designer.ArmText();
            Toolbox.AddBarcodeRequested += (s, e) => Designer.ArmBarcode();
            Toolbox.AddImageRequested += (s, e) => Designer.ArmImage();
            Toolbox.AddQrRequested += (s, e) => Designer.ArmQr();

            Toolbox.AddRectangleRequested += (s, e) => Designer.ArmRect();
            Toolbox.AddEllipseRequested += (s, e) => Designer.ArmEllipse();
            Toolbox.AddLineRequested += (s, e) => Designer.ArmLine();

            Toolbox.SelectToolRequested += (s, e) => Designer.ArmSelect();
            Toolbox.MoveToolRequested += (s, e) => Designer.ArmMove();
            Toolbox.MarqueeToolRequested += (s, e) => Designer.ArmMarquee();

            // Size and grid changes from the toolbox are applied to the canvas and then counted as
            // edits, subject to the gates in MarkDirty.
            Toolbox.SizeApplied += (s, sz) => { Designer.SetLabelSize(sz.Width, sz.Height); MarkDirty(); };
            Toolbox.GridApplied += (s, g) => { Designer.ApplyGrid(g.Visible, g.Spacing); MarkDirty(); };

            // PropertyUpdated has a second handler further down; both run on each update, this one
            // marking dirty and the other redrawing the canvas.
            PropertyPanel.PropertyUpdated += (_, __) => { MarkDirty(); };
            PropertyPanel.DeleteRequested += (_, __) => { MarkDirty(); };

            // Keeps the side list in step with the canvas selection; the suppress flag stops
            // LstControls_SelectionChanged from calling back into the Designer.
            Designer.SelectionChanged += (s, control) =>
            {
                _suppressListSelection = true;
                if (LstControls != null)
                    LstControls.SelectedItem = control;
                _suppressListSelection = false;
                PropertyPanel.SetSelection(control);
            };
            // Moving the selected control updates the position fields and counts as an edit.
            Designer.SelectedPositionChanged += (s, pos) => { PropertyPanel.UpdatePosition(pos.X, pos.Y); MarkDirty(); };
            // Any change to the canvas's control set rebuilds the list's ItemsSource.
            Designer.ControlsChanged += (s, e) => { RefreshControlList(); MarkDirty(); };

            // Redraws the selected control after a property edit, then reapplies the current
            // record so bound text reflects the new properties.
            PropertyPanel.PropertyUpdated += (s, e) =>
            {
                Designer.RefreshSelected();
                ApplyCurrentDataRecord(); // keep DataText live in bindings
            };

            // Initial controller defaults should not mark dirty:
            _suppressDirtyEvents = true;
            _dirtyArmed = false;

            // 100 by 50 in the Designer's units, the same defaults CloseCurrentFileInternal
            // restores.
            Designer.SetLabelSize(100, 50);
            Designer.SetZoom(1);

            _suppressDirtyEvents = false;

            RefreshControlList();

            // The stored list is read before the menu is built, so the menu shows the persisted
            // entries or the "No recent files" placeholder.
            LoadRecentFilesFromDisk();
            RefreshRecentFilesMenu();

            // ZoomChanged is subscribed only after the initial SetZoom, so the text box is set to
            // 100% directly on the next line.
            Designer.ZoomChanged += Designer_ZoomChanged;
            UpdateZoomDisplay(1);

            // The closing MarkClean clears both flags and writes the title without a file name;
            // _dirtyArmed stays false until the Loaded handler arms it.
            ApplyCurrentDataRecord();
            MarkClean();
            UpdateWindowTitle();
        }

        /// <summary>
        /// Version.ToString(3) keeps the major, minor and build parts; if the version is null the
        /// title simply ends in "v". A later UpdateWindowTitle call replaces this title with the
        /// file-based one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            Title = $"Laxbel Designer v{v?.ToString(3)}";
        }

        /// <summary>
        /// Disarms at once and re-arms at ApplicationIdle priority, which the dispatcher reaches
        /// only after pending layout, render and input work; MarkDirty ignores events raised by
        /// that work in the meantime.
        /// </summary>
        private void ArmDirtyTrackingLater()
        {
            _dirtyArmed = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _dirtyArmed = true;
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Three gates in order: suppression, arming, then already dirty. _hasUserEdits is set even
        /// when _isDirty is already true, and the title is rewritten only on the first change from
        /// clean to dirty.
        /// </summary>
        private void MarkDirty()
        {
            if (_suppressDirtyEvents)
                return;

            if (!_dirtyArmed)
                return; // ignore changes until initial load has settled

            _hasUserEdits = true;

            if (_isDirty)
                return;

            _isDirty = true;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Clears both flags together, so the "*" and the save prompts return only after a fresh
        /// MarkDirty.
        /// </summary>
        private void MarkClean()
        {
            _isDirty = false;
            _hasUserEdits = false;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Moving logical focus to the window takes it off any TextBox in the panels, so a binding
        /// that updates on LostFocus writes its value before a recipe is built or the user is asked
        /// to save.
        /// </summary>
        private void CommitPendingEdits()
        {
            // Force any focused TextBox to update its bound source
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), this);
            PropertyPanel.CommitEdits();

            // Do NOT call MarkDirty() here (this function can run on close/exit)
        }

        // Return value:
        //  true  => user already saved OR user chose "No" (continue)
        //  false => user cancelled OR save failed (stay)
        private bool EnsureSavedOrCancel(string actionName)
        {
            // Nothing to ask when either flag is false, for example right after a load or a save.
            if (!_hasUserEdits || !_isDirty) return true;

            // Flushes typed text before the prompt, so answering Yes saves the latest value.
            CommitPendingEdits();

            var res = MessageBox.Show(
                $"You have unsaved changes. Do you want to save before {actionName}?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (res == MessageBoxResult.Cancel)
                return false;

            // If the Yes path's file dialog is cancelled or the save throws, SaveDocument returns
            // false and the calling action stops.
            if (res == MessageBoxResult.Yes)
                return SaveDocument(); // save path does not re-check EnsureSavedOrCancel

            return true; // No => discard
        }

        /// <summary>
        /// The columns change when a new data set loads; the property panel gets the new list and
        /// the canvas is refilled from the current record.
        /// </summary>
        private void DataService_DataSetChanged(object sender, EventArgs e)
        {
            // Refresh property panel's available columns
            PropertyPanel.UpdateDataColumns(_dataService.Columns);
            ApplyCurrentDataRecord();
        }

        private void DataService_CurrentRecordChanged(object sender, EventArgs e)
        {
            ApplyCurrentDataRecord();
        }

        /// <summary>
        /// Pushes the data service's current values to the Designer; called after loads, resets,
        /// data changes and property edits.
        /// </summary>
        private void ApplyCurrentDataRecord()
        {
            Designer.ApplyDataRecord(_dataService.CurrentValues);
        }

        /* ---------------- Menu / Toolbar Handlers ---------------- */

        private void New_Click(object s, RoutedEventArgs e)
        {
            if (!EnsureSavedOrCancel("starting a new label"))
                return;

            // Reuses the close path, so "new" and "close" both leave the same empty 100 by 50
            // document.
            CloseCurrentFileInternal();
        }

        private void Open_Click(object s, RoutedEventArgs e)
        {
            if (!EnsureSavedOrCancel("opening a file"))
                return;

            var dlg = new OpenFileDialog
            {
                Filter = "Laxbel JSON (*.lxbl.json;*.lxbl.lxbl.json)|*.lxbl.json;*.lxbl.lxbl.json|JSON (*.json)|*.json|All Files (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true)
                return;

            // A picked name without ".json" is swapped for its sibling with ".json" appended when
            // that file exists.
            string chosen = NormalizeLabelOpenPath(dlg.FileName);

            // Fix old *.lxbl.lxbl.json files BEFORE loading (because the handler must find assets via new folder name)
            TryMigrateLegacyAssetsAndFixJson(chosen);

            LoadRecipeFromFile(chosen);
        }
        /// <summary>
        /// Example: picking "D:\L\tag.lxbl" returns "D:\L\tag.lxbl.json" if that file exists,
        /// otherwise the full path unchanged; any ".json" name is returned as it is.
        /// </summary>
        private static string NormalizeLabelOpenPath(string chosenPath)
        {
            string full = ResolveFullPath(chosenPath);
            if (full.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return full;

            if (File.Exists(full + ".json"))
                return full + ".json";

            return full;
        }

        /// <summary>
        /// Acts only on names ending ".lxbl.lxbl.json". Example: "tag.lxbl.lxbl.json" gives base
        /// "tag", and the folder "tag.lxbl.lxbl_assets" becomes "tag_assets". Any exception leaves
        /// the file and folders in whatever state they reached, and opening continues.
        /// </summary>
        private static void TryMigrateLegacyAssetsAndFixJson(string labelJsonPath)
        {
            try
            {
                if (!File.Exists(labelJsonPath)) return;

                var dir = Path.GetDirectoryName(labelJsonPath);
                if (string.IsNullOrWhiteSpace(dir)) return;

                string file = Path.GetFileName(labelJsonPath);
                if (!file.EndsWith(".lxbl.lxbl.json", StringComparison.OrdinalIgnoreCase))
                    return;

                // Strip trailing ".lxbl.json" and repeated ".lxbl" pieces
                string baseName = file;

                if (baseName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    baseName = baseName.Substring(0, baseName.Length - ".json".Length);

                // Removes every trailing ".lxbl", so "tag.lxbl.lxbl" ends as "tag".
                while (baseName.EndsWith(".lxbl", StringComparison.OrdinalIgnoreCase))
                    baseName = baseName.Substring(0, baseName.Length - ".lxbl".Length);

                string oldAssetsDir = Path.Combine(dir, baseName + ".lxbl.lxbl_assets");
                // The rename below is skipped when the new folder already exists, leaving both
                // folders in place; the JSON is still rewritten to point at the new one.
                string newAssetsDir = Path.Combine(dir, baseName + "_assets");

                // 1) Rename folder if present
                if (Directory.Exists(oldAssetsDir) && !Directory.Exists(newAssetsDir))
                    Directory.Move(oldAssetsDir, newAssetsDir);

                // 2) Fix paths inside the JSON so the renamed folder still resolves
                string json = File.ReadAllText(labelJsonPath);

                string oldPrefix = baseName + ".lxbl.lxbl_assets\\";
                string newPrefix = baseName + "_assets\\";

                // The match works on raw text, so an escaped "\\" in the JSON still matches, its
                // first backslash being part of the prefix. The file is written back only when a
                // match exists, so reopening an already migrated label leaves it untouched.
                if (json.IndexOf(oldPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    json = json.Replace(oldPrefix, newPrefix, StringComparison.OrdinalIgnoreCase);
                    File.WriteAllText(labelJsonPath, json);
                }
            }
            catch
            {
                // best-effort only; never break opening a label
            }
        }

        private void Save_Click(object s, RoutedEventArgs e)
        {
            // Without a current path this becomes Save As; SaveToPath reports its own failure and
            // returns nothing, unlike SaveDocument.
            if (string.IsNullOrWhiteSpace(_currentFilePath)) { PromptSaveAs(); return; }
            SaveToPath(_currentFilePath);
        }

        private void SaveAs_Click(object s, RoutedEventArgs e) => PromptSaveAs();

        /// <summary>
        /// Suggests the current file's name and folder when a file is open, otherwise
        /// "label.lxbl.json"; SaveToPath normalizes whatever name is chosen.
        /// </summary>
        private void PromptSaveAs()
        {
            var dlg = new SaveFileDialog
            {
                FileName = string.IsNullOrWhiteSpace(_currentFilePath) ? "label.lxbl.json" : Path.GetFileName(_currentFilePath),
                Filter = "Laxbel JSON (*.lxbl.json)|*.lxbl.json|JSON (*.json)|*.json|All Files (*.*)|*.*"
            };
            if (!string.IsNullOrWhiteSpace(_currentFilePath))
            {
                var dir = Path.GetDirectoryName(_currentFilePath);
                if (!string.IsNullOrWhiteSpace(dir)) dlg.InitialDirectory = dir;
            }
            if (dlg.ShowDialog() == true) SaveToPath(dlg.FileName);
        }

        /// <summary>
        /// Order matters: edits are flushed, the path is normalized, and images are copied with
        /// their paths made relative to the new file's folder. Only then is the recipe built, so it
        /// holds the rewritten image paths. The current path, recent list and flags change only
        /// after RecipeService.Save returns.
        /// </summary>
        private void SaveToPath(string path)
        {
            try
            {
                CommitPendingEdits();
                var full = NormalizeLabelSavePath(path);
                PrepareImagesForSave(full);

                RecipeService.Save(Designer.BuildRecipe(), full);

                _currentFilePath = full;
                AddRecentFile(full);
                UpdateWindowTitle();

                MarkClean();
            }
            catch (Exception ex)
            {
                // The error names the path as entered, before normalization.
                MessageBox.Show(
                    $"Unable to save \"{path}\".{Environment.NewLine}{ex.Message}",
                    "Save Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Examples: "a.lxbl" becomes "a.lxbl.json", "a.lxbl.json" stays as it is, "a.json" becomes
        /// "a.lxbl.json", "a" becomes "a.lxbl.json" and "a.png" becomes "a.png.lxbl.json".
        /// </summary>
        private static string NormalizeLabelSavePath(string path)
        {
            // Make absolute paths
            var full = ResolveFullPath(path);

            // If user gave "....lxbl" with no ext, add ".json" (so it becomes ....lxbl.json)
            if (full.EndsWith(".lxbl", StringComparison.OrdinalIgnoreCase))
                return full + ".json";

            // If they chose any *.json, force it into *.lxbl.json
            if (full.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // Already *.lxbl.json
                if (full.EndsWith(".lxbl.json", StringComparison.OrdinalIgnoreCase))
                    return full;

                // "x.json" => "x.lxbl.json"
                // If it's "x.lxbl.json" we already covered; if it's "x.json" then no ".lxbl" yet.
                // If someone chose "x.lxbl.json" we return earlier. So here remove ".json" and add ".lxbl.json"
                // But guard against producing "....lxbl.lxbl.json" if someone selected "....lxbl" weirdly.
                var nameOnly = full.Substring(0, full.Length - ".json".Length);
                if (nameOnly.EndsWith(".lxbl", StringComparison.OrdinalIgnoreCase))
                    return full; // safety

                return nameOnly + ".lxbl.json";
            }

            // Any other extension: just append canonical
            return full + ".lxbl.json";
        }

        /// <summary>
        /// Example: "Tag.lxbl.lxbl.json" and "Tag.json" both give "Tag", while "Tag.png" stays
        /// "Tag.png" because only ".json" and ".lxbl" are removed. Surrounding spaces are trimmed,
        /// so the assets folder name can differ from the file stem by those spaces.
        /// </summary>
        private static string GetLabelBaseName(string labelFullPath)
        {
            // Base label name without .json and without .lxbl (even if repeated)
            var fileName = Path.GetFileName(labelFullPath);

            // Remove ".json" first
            if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                fileName = fileName.Substring(0, fileName.Length - ".json".Length);

            // Remove trailing ".lxbl" chunks repeatedly (handles .lxbl.lxbl, etc.)
            while (fileName.EndsWith(".lxbl", StringComparison.OrdinalIgnoreCase))
                fileName = fileName.Substring(0, fileName.Length - ".lxbl".Length);

            return fileName.Trim();
        }

        /// <summary>
        /// Example: "D:\L\tag.lxbl.json" gives ("D:\L", "tag", "D:\L\tag_assets",
        /// "D:\L\tag_assets\images"). A path with no folder part yields an empty labelDir, which
        /// both callers check before touching the disk.
        /// </summary>
        private static (string labelDir, string baseName, string assetsDir, string imagesDir) GetPerLabelFolders(string labelFullPath)
        {
            // labelFullPath should be ".../something.lxbl.json"
            var full = ResolveFullPath(labelFullPath);

            var dir = Path.GetDirectoryName(full) ?? "";
            var baseName = GetLabelBaseName(full);

            var assetsDir = Path.Combine(dir, baseName + "_assets");
            var imagesDir = Path.Combine(assetsDir, "images");

            return (dir, baseName, assetsDir, imagesDir);
        }

        /// <summary>
        /// Copies each image control's file into the label's images folder and stores its path
        /// relative to the label folder; for example, "D:\L\tag_assets\images\logo.png" under
        /// "D:\L" is stored as "tag_assets\images\logo.png". Sources resolve against the folder of
        /// the previously saved file, since on Save As _currentFilePath still points there; on a
        /// first save that is the new label folder.
        /// </summary>
        private void PrepareImagesForSave(string labelFullPath)
        {
            var labelPath = ResolveFullPath(labelFullPath);

            var (labelDir, baseName, assetsDir, imagesDir) = GetPerLabelFolders(labelPath);
            if (string.IsNullOrWhiteSpace(labelDir))
                return;

            // Created even when no image control exists, so a save with no images still leaves an
            // empty images folder.
            Directory.CreateDirectory(imagesDir);

            // Keep designer “knows where the label is” consistent
            Designer.SetDocumentPath(labelPath);
            SetDocumentFolderOnAllImages(labelDir);

            string documentDir = string.IsNullOrWhiteSpace(_currentFilePath)
                ? labelDir
                : (Path.GetDirectoryName(_currentFilePath) ?? labelDir);

            foreach (var dc in Designer.GetControls())
            {
                if (dc is not DraggableImage di) continue;

                var srcRaw = di.ImagePath;
                if (string.IsNullOrWhiteSpace(srcRaw))
                    continue;

                // Resolve existing file (even if it's a loose file)
                string? absSrc = ResolveImageAbsolute(srcRaw, documentDir);
                // Images that cannot be resolved or found are skipped and keep their stored path.
                if (string.IsNullOrWhiteSpace(absSrc) || !File.Exists(absSrc))
                    continue;

                // Copy into the images folder
                var absDest = CopyImageIntoFolder(absSrc, imagesDir);

                // Store relative path under "<baseName>_assets\images\file.png"
                var rel = Path.GetRelativePath(labelDir, absDest).Replace('/', '\\');

                // Ensure designer knows the label folder (used for future relative conversions)
                di.DocumentFolder = labelDir;

                // Avoid any accidental pick/copy paths during save-time adjustments
                di.SetImagePath(rel);
            }
        }

        /// <summary>
        /// Points each image control at the label folder and turns off its AutoPickOnLoad flag;
        /// used after a load and before a save.
        /// </summary>
        private void SetDocumentFolderOnAllImages(string labelDir)
        {
            foreach (var dc in Designer.GetControls())
            {
                if (dc is not DraggableImage di) continue;
                di.DocumentFolder = labelDir;
                di.AutoPickOnLoad = false;
            }
        }

        // Accepts old + new + loose files:
        // - "images\a.png"
        // - "label_assets\images\a.png"
        // - "images/a.png" (normalizes)
        // - full absolute path
        private static string? ResolveImageAbsolute(string imagePath, string documentDir)
        {
            try
            {
                imagePath = (imagePath ?? "").Replace('/', '\\');

                // If it's a known legacy asset folder, try to "upgrade" it to the new one
                // (handles old *.lxbl.lxbl_assets paths too)
                imagePath = imagePath.Replace(".lxbl.lxbl_assets\\", "_assets\\", StringComparison.OrdinalIgnoreCase);
                imagePath = imagePath.Replace(".lxbl_assets\\", "_assets\\", StringComparison.OrdinalIgnoreCase);

                if (Path.IsPathRooted(imagePath))
                    return Path.GetFullPath(imagePath);

                return Path.GetFullPath(Path.Combine(documentDir, imagePath));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses a destination name: the sanitized source name first, then name_1, name_2 and so
        /// on. An existing file with the same byte length as the source is taken as the same image
        /// and reused without copying, so re-saving a label whose images already sit in the folder
        /// copies nothing.
        /// </summary>
        private static string CopyImageIntoFolder(string absSrc, string imagesDir)
        {
            Directory.CreateDirectory(imagesDir);

            var ext = Path.GetExtension(absSrc);
            var nameNoExt = MakeSafeFileName(Path.GetFileNameWithoutExtension(absSrc));
            var destFile = nameNoExt + ext;

            var absDest = Path.Combine(imagesDir, destFile);

            int idx = 1;
            // Example: copying "logo.png" when the folder holds a different-sized "logo.png" and a
            // same-sized "logo_1.png" returns the path of "logo_1.png".
            while (File.Exists(absDest))
            {
                // If same file already there, stop
                try
                {
                    var a = new FileInfo(absSrc);
                    var b = new FileInfo(absDest);
                    if (a.Length == b.Length) break;
                }
                catch { }

                destFile = $"{nameNoExt}_{idx}{ext}";
                absDest = Path.Combine(imagesDir, destFile);
                idx++;
            }

            // The file exists here only when the loop stopped on a matching length; otherwise the
            // name is free, and the copy never overwrites.
            if (!File.Exists(absDest))
                File.Copy(absSrc, absDest, overwrite: false);

            return absDest;
        }

        /// <summary>
        /// Replaces every invalid file-name character with "_" and falls back to "img" when the
        /// result is blank.
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            foreach (var ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '_');
            return string.IsNullOrWhiteSpace(name) ? "img" : name.Trim();
        }

        /// <summary>
        /// For each image control whose stored path no longer resolves against the label folder,
        /// first tries the same "_assets\..." tail under the current base name, then a file of the
        /// same name in the images subfolder of any "*_assets" folder beside the label. When
        /// several folders hold the file, directory enumeration order decides which wins, and paths
        /// still not found are left unchanged.
        /// </summary>
        private void TryRepairMissingImagesAfterLoad(string labelFullPath)
        {
            var (labelDir, baseName, _, _) = GetPerLabelFolders(ResolveFullPath(labelFullPath));
            if (string.IsNullOrWhiteSpace(labelDir)) return;

            // Search any "*_assets" folder under the label dir (covers renamed stems + older versions)
            string[] assetsDirs;
            try
            {
                assetsDirs = Directory.GetDirectories(labelDir, "*_assets");
            }
            catch
            {
                assetsDirs = Array.Empty<string>();
            }

            foreach (var dc in Designer.GetControls())
            {
                if (dc is not DraggableImage di) continue;

                di.DocumentFolder = labelDir;
                di.AutoPickOnLoad = false;

                var original = di.ImagePath;
                if (string.IsNullOrWhiteSpace(original)) continue;

                var abs = ResolveImageAbsolute(original, labelDir);
                if (!string.IsNullOrWhiteSpace(abs) && File.Exists(abs))
                    continue;

                // Try: same filename inside any label-assets\images
                var file = Path.GetFileName(original);
                if (string.IsNullOrWhiteSpace(file))
                    continue;

                // 1) If original was "...__something_assets\images\x.png", try the new "<baseName>_assets\images\x.png" first
                var normalized = original.Replace('/', '\\');
                int idx = normalized.IndexOf("_assets\\", StringComparison.OrdinalIgnoreCase);
                // idx must be above 0, so that some stem comes before "_assets". Example:
                // "old_assets\images\x.png" under base "tag" is retried as
                // "tag_assets\images\x.png".
                if (idx > 0)
                {
                    var suffix = normalized.Substring(idx); // starts at "_assets\..."
                    var relNew = baseName + suffix;
                    var absNew = ResolveImageAbsolute(relNew, labelDir);
                    if (!string.IsNullOrWhiteSpace(absNew) && File.Exists(absNew))
                    {
                        di.SetImagePath(relNew.Replace('/', '\\'));
                        continue;
                    }
                }

                // 2) Search by same filename in any assets folder
                foreach (var d in assetsDirs)
                {
                    var candidateAbs = Path.Combine(d, "images", file);
                    if (!File.Exists(candidateAbs))
                        continue;

                    var relCandidate = Path.GetRelativePath(labelDir, candidateAbs).Replace('/', '\\');
                    di.SetImagePath(relCandidate);
                    break;
                }
            }
        }

        private void CloseFile_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureSavedOrCancel("closing this label"))
                return;

            CloseCurrentFileInternal();
        }

        /// <summary>
        /// Resets the canvas to the startup state with tracking suppressed and disarmed, then
        /// clears the flags and re-arms at idle. It discards without asking, so callers run
        /// EnsureSavedOrCancel first.
        /// </summary>
        private void CloseCurrentFileInternal()
        {
            _suppressDirtyEvents = true;
            _dirtyArmed = false;

            // reset canvas exactly like “New”
            Designer.Clear();
            Designer.ClearGuides();

            // default size (same as startup)
            Designer.SetLabelSize(100, 50);

            Designer.ClearSelection();
            PropertyPanel.SetSelection(null);

            // Clearing the path sends the next Save through the Save As dialog.
            _currentFilePath = null;

            RefreshControlList();

            // new page starts at 100% zoom
            Designer.SetZoom(1);

            ApplyCurrentDataRecord();

            _suppressDirtyEvents = false;

            MarkClean();
            ArmDirtyTrackingLater();
        }

        private void Exit_Click(object s, RoutedEventArgs e)
        {
            if (!EnsureSavedOrCancel("exiting"))
                return;

            // The answer is already given, so Closing does not ask it a second time.
            MarkClean();
            Close();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Reached from Exit_Click after its MarkClean, where the check passes at once, and
            // from the window's own close button, where Cancel keeps the window open.
            if (!EnsureSavedOrCancel("exiting"))
                e.Cancel = true;
        }

        /// <summary>
        /// Returns true only after the recipe file is written, and false when the dialog is
        /// cancelled or any step throws; the prompts rely on this result to decide whether to
        /// continue.
        /// </summary>
        private bool SaveDocument()
        {
            try
            {
                CommitPendingEdits();

                // The current path is set only once the save succeeds.
                var path = _currentFilePath;
                if (string.IsNullOrWhiteSpace(path))
                {
                    var dlg = new SaveFileDialog
                    {
                        FileName = "label.lxbl.json",
                        Filter = "Laxbel JSON (*.lxbl.json)|*.lxbl.json|JSON (*.json)|*.json|All Files (*.*)|*.*"
                    };
                    if (dlg.ShowDialog() != true)
                        return false;

                    path = dlg.FileName;
                }

                var full = NormalizeLabelSavePath(path);
                PrepareImagesForSave(full);
                RecipeService.Save(Designer.BuildRecipe(), full);

                _currentFilePath = full;
                AddRecentFile(full);
                UpdateWindowTitle();

                MarkClean();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed.\n" + ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingEdits();

            // The same three-way prompt as EnsureSavedOrCancel, but edits are committed before the
            // flags are read; answering No simply prints the canvas as it stands.
            if (_hasUserEdits && _isDirty)
            {
                var r = MessageBox.Show(
                    "You have unsaved changes. Save before printing?",
                    "Save changes",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (r == MessageBoxResult.Cancel) return;
                if (r == MessageBoxResult.Yes && !SaveDocument()) return;
            }

            // The options dialog is told whether data is loaded and how many rows it has; its
            // Result goes to PrintService together with the Designer and the data service.
            var dlg = new Views.PrintOptionsWindow(_dataService.HasData, _dataService.RowCount)
            {
                Owner = this
            };

            if (dlg.ShowDialog() != true)
                return;

            PrintService.Print(Designer, _dataService, dlg.Result);
        }

        private void Zoom100_Click(object s, RoutedEventArgs e) => Designer.SetZoom(1.0);
        private void Zoom200_Click(object s, RoutedEventArgs e) => Designer.SetZoom(2.0);
        /// <summary>
        /// "Fit" uses a fixed factor of 0.75.
        /// </summary>
        private void ZoomFit_Click(object s, RoutedEventArgs e) => Designer.SetZoom(0.75);
        private void ClearGuides_Click(object sender, RoutedEventArgs e) => Designer.ClearGuides();

        /// <summary>
        /// Reads and deserializes the file, gives the path to the Designer before LoadRecipe, then
        /// points images at the label folder and repairs moved image paths. On success the flags
        /// are cleared and tracking is re-armed at idle.
        /// </summary>
        private void LoadRecipeFromFile(string filePath)
        {
            try
            {
                _suppressDirtyEvents = true;
                _dirtyArmed = false;

                var full = ResolveFullPath(filePath);
                var json = File.ReadAllText(full);
                // A JSON literal null deserializes to null and is replaced by an empty recipe;
                // malformed JSON throws into the catch below.
                var recipe = JsonSerializer.Deserialize<LabelRecipe>(json) ?? new LabelRecipe();

                Designer.SetDocumentPath(full);
                Designer.LoadRecipe(recipe);
                RefreshControlList();

                _currentFilePath = full;
                AddRecentFile(full);

                UpdateWindowTitle();
                ApplyCurrentDataRecord();

                // The label folder is the folder that holds the JSON file
                var labelFolder = Path.GetDirectoryName(full) ?? "";

                // Make sure all images know their current label folder
                SetDocumentFolderOnAllImages(labelFolder);

                // Repair missing/moved image files silently (prevents them from disappearing)
                TryRepairMissingImagesAfterLoad(full);

                // The image repair calls SetImagePath while suppression is still on, so any edit
                // events it raises are ignored.
                _suppressDirtyEvents = false;
                MarkClean();
                ArmDirtyTrackingLater();
            }
            catch (Exception ex)
            {
                // The catch re-enables tracking but skips MarkClean, so the flags and the current
                // path keep the values they had before the failed open.
                _suppressDirtyEvents = false;
                ArmDirtyTrackingLater();
                MessageBox.Show("Failed to open label:\n\n" + ex.Message, "Open Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RecentFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The item's Tag holds the full path set by RefreshRecentFilesMenu.
            if (sender is not MenuItem menuItem || menuItem.Tag is not string path)
                return;

            // same rule as Open: close/unsaved confirm
            if (!EnsureSavedOrCancel("opening a file"))
                return;

            if (File.Exists(path))
                LoadRecipeFromFile(path);
            else
            {
                MessageBox.Show(
                    $"The file \"{path}\" was not found.",
                    "File Missing",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // A missing file is dropped from the list, matched case-insensitively, and the
                // store file is rewritten.
                _recentFiles.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
                RefreshRecentFilesMenu();
                SaveRecentFilesToDisk();
            }
        }

        private void ClearRecentFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _recentFiles.Clear();
            RefreshRecentFilesMenu();
            SaveRecentFilesToDisk();
        }

        /// <summary>
        /// Reads at most MaxRecentFiles distinct full paths in file order; blank lines are skipped,
        /// and any read error leaves the list empty.
        /// </summary>
        private void LoadRecentFilesFromDisk()
        {
            _recentFiles.Clear();

            try
            {
                var p = RecentFilesStorePath;
                if (!File.Exists(p))
                    return;

                foreach (var line in File.ReadAllLines(p))
                {
                    var raw = line.Trim();
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;

                    var full = ResolveFullPath(raw);

                    // skip duplicates, as the live list does
                    if (_recentFiles.Any(f => string.Equals(f, full, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    _recentFiles.Add(full);
                    if (_recentFiles.Count >= MaxRecentFiles)
                        break;
                }
            }
            catch
            {
                // best-effort only
                _recentFiles.Clear();
            }
        }

        /// <summary>
        /// Creates the settings folder when needed; write errors are ignored, so the list in memory
        /// can differ from the one on disk.
        /// </summary>
        private void SaveRecentFilesToDisk()
        {
            try
            {
                var p = RecentFilesStorePath;

                var dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllLines(p, _recentFiles);
            }
            catch
            {
                // best-effort only
            }
        }

        /// <summary>
        /// Moves the path to the front: any case-insensitive match is removed, the path is inserted
        /// at index 0, and entries past MaxRecentFiles are cut. Example: with ten entries, adding a
        /// new file drops the oldest, while adding the third entry again makes it first and keeps
        /// ten.
        /// </summary>
        private void AddRecentFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch
            {
                fullPath = path;
            }

            _recentFiles.RemoveAll(f => string.Equals(f, fullPath, StringComparison.OrdinalIgnoreCase));

            _recentFiles.Insert(0, fullPath);

            if (_recentFiles.Count > MaxRecentFiles)
                _recentFiles.RemoveRange(MaxRecentFiles, _recentFiles.Count - MaxRecentFiles);

            RefreshRecentFilesMenu();
            SaveRecentFilesToDisk();
        }

        /// <summary>
        /// Rebuilds the submenu from scratch: one item per file, with the file name as header and
        /// the full path as tooltip and Tag, then a separator and "Clear List". An empty list shows
        /// only a disabled placeholder, and the brush falls back to DimGray when the resource is
        /// missing.
        /// </summary>
        private void RefreshRecentFilesMenu()
        {
            if (RecentFilesMenu == null)
                return;

            RecentFilesMenu.Items.Clear();

            var menuFg = TryFindResource("VsTextSecondaryBrush") as Brush ?? Brushes.DimGray;
            RecentFilesMenu.Foreground = menuFg;

            if (_recentFiles.Count == 0)
            {
                var noneItem = new MenuItem
                {
                    Header = "No recent files",
                    IsEnabled = false,
                    Foreground = menuFg
                };

                RecentFilesMenu.Items.Add(noneItem);
                return;
            }

            foreach (var file in _recentFiles)
            {
                var item = new MenuItem
                {
                    Header = System.IO.Path.GetFileName(file),
                    Tag = file,
                    ToolTip = file,
                    Foreground = menuFg
                };

                item.Click += RecentFileMenuItem_Click;
                RecentFilesMenu.Items.Add(item);
            }

            RecentFilesMenu.Items.Add(new Separator());

            var clearItem = new MenuItem
            {
                Header = "Clear List",
                Foreground = menuFg
            };

            clearItem.Click += ClearRecentFilesMenuItem_Click;
            RecentFilesMenu.Items.Add(clearItem);
        }

        /// <summary>
        /// Example: with "...\tag.lxbl.json" open and unsaved edits, the title is the fixed
        /// application name followed by " - tag.lxbl.json*".
        /// </summary>
        private void UpdateWindowTitle()
        {
            var baseName = string.IsNullOrWhiteSpace(_currentFilePath)
                ? ""
                : " - " + System.IO.Path.GetFileName(_currentFilePath);

            var dirty = (_isDirty && _hasUserEdits) ? "*" : "";
            Title = "Laxbel Designer" + baseName + dirty;
        }

        /// <summary>
        /// The slider value is a percentage, so 150 gives factor 1.5. Changes made by
        /// Designer_ZoomChanged, or before the window has loaded, are ignored.
        /// </summary>
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingZoomControls || !IsLoaded) return;

            double factor = e.NewValue / 100.0;
            UpdateZoomDisplay(factor);
            Designer.SetZoom(factor);
        }

        /// <summary>
        /// The slider is moved only when it differs by more than 0.1 percent; the flag stops the
        /// resulting ValueChanged from calling SetZoom back.
        /// </summary>
        private void Designer_ZoomChanged(object sender, double factor)
        {
            _updatingZoomControls = true;

            double percent = factor * 100.0;
            if (ZoomSlider != null && Math.Abs(ZoomSlider.Value - percent) > 0.1)
                ZoomSlider.Value = percent;

            UpdateZoomDisplay(factor);

            _updatingZoomControls = false;
        }

        /// <summary>
        /// Rounds to a whole percent, so a factor of 1.234 shows "123%".
        /// </summary>
        private void UpdateZoomDisplay(double factor)
        {
            if (ZoomTextBox != null)
                ZoomTextBox.Text = $"{Math.Round(factor * 100)}%";
        }

        private void ZoomTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyZoomFromText();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Leaving the box also applies the text, so a typed value takes effect without pressing
        /// Enter.
        /// </summary>
        private void ZoomTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyZoomFromText();
        }

        /// <summary>
        /// Accepts "150" or "150%" as 1.5, clamped to 10–400%, so "1000" gives 4.0. Invariant
        /// culture with NumberStyles.Float refuses "1,5", since it allows no thousands
        /// separator. Unparseable text is replaced by the slider value. Valid input is shown again
        /// through ZoomChanged, not here.
        /// </summary>
        private void ApplyZoomFromText()
        {
            if (ZoomTextBox == null)
                return;

            string raw = ZoomTextBox.Text?.Trim().TrimEnd('%') ?? string.Empty;

            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
            {
                UpdateZoomDisplay((ZoomSlider?.Value ?? 100.0) / 100.0);
                return;
            }

            percent = Math.Max(10.0, Math.Min(400.0, percent));
            double factor = percent / 100.0;
            Designer.SetZoom(factor);
        }

        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            Designer.SetZoom(1.0);
        }

        /// <summary>
        /// Reassigns ItemsSource to the Designer's current controls and reselects the primary
        /// selection without echoing it back to the Designer.
        /// </summary>
        private void RefreshControlList()
        {
            if (LstControls == null) return;

            LstControls.ItemsSource = Designer.GetControls();

            _suppressListSelection = true;
            LstControls.SelectedItem = Designer.PrimarySelection;
            _suppressListSelection = false;
        }

        /// <summary>
        /// A pick in the list selects only that control on the canvas; an empty pick clears the
        /// canvas selection.
        /// </summary>
        private void LstControls_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressListSelection)
                return;

            if (LstControls.SelectedItem is DraggableControl control)
                Designer.SelectControlExclusive(control);
            else
                Designer.ClearSelection();
        }

        /// <summary>
        /// The control is taken from the button's DataContext; any other sender or context is
        /// ignored.
        /// </summary>
        private void ToggleVisibilityButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            if (element.DataContext is not DraggableControl control)
                return;

            ToggleControlVisibility(control);
        }

        /// <summary>
        /// Hidden keeps the control's layout slot, unlike Collapsed. Hiding the selected control
        /// clears the canvas, panel and list selection; showing it again rebinds the panel, and
        /// either change counts as an edit.
        /// </summary>
        private void ToggleControlVisibility(DraggableControl control)
        {
            // Flip visibility
            control.Visibility = control.Visibility == Visibility.Visible
                ? Visibility.Hidden
                : Visibility.Visible;

            // If this control is selected, update property panel
            if (Designer.PrimarySelection == control)
            {
                if (control.Visibility == Visibility.Visible)
                {
                    // Control is now visible: show its properties
                    PropertyPanel.SetSelection(control);
                }
                else
                {
                    // Control is now hidden: clear selection & properties
                    PropertyPanel.SetSelection(null);
                    Designer.ClearSelection();
                    _suppressListSelection = true;
                    if (LstControls != null)
                        LstControls.SelectedItem = null;
                    _suppressListSelection = false;
                }
            }

            MarkDirty();
        }

        private void DeleteControl(DraggableControl control)
        {
            if (control == null)
                return;

            // Read before RemoveControl, so the panel and list can still be cleared afterward if
            // the removed control was the selected one.
            bool wasSelected = (Designer.PrimarySelection == control);

            Designer.RemoveControl(control);

            if (wasSelected)
            {
                PropertyPanel.SetSelection(null);
                _suppressListSelection = true;
                if (LstControls != null)
                    LstControls.SelectedItem = null;
                _suppressListSelection = false;
            }

            RefreshControlList();
            MarkDirty();
        }
        private void ControlList_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is DraggableControl control)
                DeleteControl(control);
        }

        private void SelectAllControls_Click(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt so its highlighted item follows the Designer's new primary
            // selection.
            Designer.SelectAllControls();
            RefreshControlList();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Starting the URI through the shell opens it with the system's default handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Loads the license status asynchronously before the About window opens. The view model
        /// gets the license info, the machine id and a callback that opens the activation dialog
        /// modally over this window.
        /// </summary>
        private async void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            var svc = new LicensingService("https://licensing.example");
            var (_, li) = await svc.LoadStatusAsync("https://licensing.example");
            var machineId = MachineIdProvider.GetMachineId();

            var vm = new AboutViewModel(
                license: li,
                machineId: machineId,
                openActivation: () => new ActivationDialog
                {
                    Owner = this,
                    ApiBase = "https://licensing.example"
                }.ShowDialog()
            );

            var dlg = new AboutWindow(vm) { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// As a preview handler on the window, this sees keys before the focused control, and a
        /// handled key never reaches that control. Arrows therefore move the selection only while no
        /// text box has focus.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // base nudge: 1px, with Shift => 10px
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? 10.0 : 1.0;
            // Ctrl+arrow still nudges, because the arrow check runs before the modifier check. An
            // arrow inside a TextBox falls through to the Ctrl cases, which have no arrow entry,
            // so the TextBox still receives it.
            double dx = 0, dy = 0;

            switch (e.Key)
            {
                case Key.Left: dx = -step; break;
                case Key.Right: dx = step; break;
                case Key.Up: dy = -step; break;
                case Key.Down: dy = step; break;
            }

            // Arrow keys nudge
            if ((dx != 0 || dy != 0) && e.OriginalSource is not TextBox)
            {
                Designer.NudgeSelection(dx, dy);
                e.Handled = true;
                return;
            }

            // Ctrl+PageUp/PageDown z-order
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+T toggles the transform handles and is not an edit; Ctrl+W, S, O and N
                // reuse the menu paths, including their unsaved-changes prompts.
                switch (e.Key)
                {
                    // Z-order changes count as edits.
                    case Key.PageUp:
                        Designer.BringToFront();
                        MarkDirty();
                        e.Handled = true;
                        return;

                    case Key.PageDown:
                        Designer.SendToBack();
                        MarkDirty();
                        e.Handled = true;
                        return;

                    case Key.T:
                        Designer.ToggleTransformHandles();
                        e.Handled = true;
                        return;

                    case Key.W:
                        // If the prompt is cancelled, the key is left unhandled.
                        if (!EnsureSavedOrCancel("closing this label"))
                            return;
                        CloseCurrentFileInternal();
                        e.Handled = true;
                        return;

                    case Key.S:
                        {
                            // fake a click to reuse same logic
                            Save_Click(this, new RoutedEventArgs());
                            e.Handled = true;
                            return;
                        }

                    case Key.O:
                        {
                            Open_Click(this, new RoutedEventArgs());
                            e.Handled = true;
                            return;
                        }

                    case Key.N:
                        {
                            New_Click(this, new RoutedEventArgs());
                            e.Handled = true;
                            return;
                        }
                }
            }
        }


        /// <summary>
        /// Returns the absolute form relative to the process's current directory; if GetFullPath
        /// throws, for example on an empty or invalid path, the input comes back unchanged.
        /// </summary>
        private static string ResolveFullPath(string path)
        {
            // Some events give "filePath", others aren't necessarily absolute.
            // This keeps things consistent.
            try { return System.IO.Path.GetFullPath(path); }
            catch { return path; }
        }
    }
}
