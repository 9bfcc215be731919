/*
 * Finds pairs of elements in the active document whose bounding boxes lie closer than, farther
 * than or equal to a chosen distance, and shows them in an editable grid. Click handlers on the UI
 * thread only gather settings and raise one of three ExternalEvents. RunHandler, SelectHandler and
 * ExportHandler then run inside Revit's API context and read or replace the window's shared
 * fields: _results, _selected, _selectSide, _statusMap and the two colours. Statuses are kept in a
 * map keyed by ClashRecord.Key and reapplied after every run or load. Settings are stored as
 * key=value lines in the user's documents folder and written on Run, on closing and after colours
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Color = Autodesk.Revit.DB.Color;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace TorsaNix.UI
{
    /// <summary>
    /// The window holds both the WPF controls and the clash engine. The nested handler classes read
    /// and write its private fields, so those fields are the only channel between UI-thread code
    /// and API-context code.
    /// </summary>
    public class ClashDetectionDialog : Window
    {
        private readonly UIApplication _uiapp;
        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        /// <summary>
        /// For cbModeA and cbModeB, index 0 means By Category and index 1 means By Parameter. Every
        /// mode check in the class compares SelectedIndex with 1, so the item order must not
        /// change.
        /// </summary>
        private ComboBox cbModeA, cbModeB;
        private ListBox lbCatsAAvail, lbCatsAChosen, lbCatsBAvail, lbCatsBChosen;
        private Button btnAddA, btnRemoveA, btnClearA, btnAddB, btnRemoveB, btnClearB;

        private ComboBox cbParamNameA, cbParamNameB;
        private TextBox tbParamValueA, tbParamValueB;
        private ComboBox cbParamOpA, cbParamOpB;

        /// <summary>
        /// When chkUseActiveWorkset is checked, the run filters by the workset picked in cbWorkset.
        /// The checkbox's Checked and Unchecked events only switch that combo on and off.
        /// </summary>
        private CheckBox chkIncludeHost, chkIncludeLinks, chkUseActiveWorkset;
        private ComboBox cbWorkset;
        private ComboBox cbRule;
        private TextBox tbDistanceMm;
        private Button btnRun;
        private Button btnSaveStatus, btnLoadStatus, btnReloadStatus;
        /// <summary>
        /// dg is created in BuildResultsGrid rather than in a field initializer, and RunHandler
        /// rebinds it after each run, which is why it is internal.
        /// </summary>
        internal DataGrid dg;
        private Button btnExport, btnSettings;

        /// <summary>
        /// Each source has an available list and a chosen list, and the ListBoxes are bound to
        /// them. MoveItems shifts names between the two lists. BtnRun_Click validates the chosen
        /// lists and turns them into category filters.
        /// </summary>
        private readonly ObservableCollection<string> _catsAAvail = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _catsAChosen = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _catsBAvail = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _catsBChosen = new ObservableCollection<string>();

        /// <summary>
        /// RunHandler replaces this list wholesale on each run. It is a plain List, so the grid
        /// only sees new contents when its ItemsSource is reset.
        /// </summary>
        private List<ClashRecord> _results = new List<ClashRecord>();
        /// <summary>
        /// Maps ClashRecord.Key to the status read from a JSON file, and to each shown result's
        /// status when a run starts. Every load clears it first, and results whose key is absent
        /// keep their current status.
        /// </summary>
        private readonly Dictionary<string, ClashStatus> _statusMap = new Dictionary<string, ClashStatus>();

        /// <summary>
        /// TryLoadStatus reads this default status file at startup and on Reload Status. Save
        /// Status writes to whatever path the user picks in the dialog.
        /// </summary>
        private readonly string _jsonPath;
        private readonly string _settingsPath;

        /// <summary>
        /// Set both by grid selection and by the Select buttons. SelectHandler reads it later, when
        /// Revit runs the event, so it must be set before _evSelect is raised.
        /// </summary>
        private ClashRecord _selected;
        /// <summary>
        /// The Revit API may only be used from Revit's API context, so model reads and writes are
        /// routed through these events rather than done in click handlers.
        /// </summary>
        private readonly ExternalEvent _evRun, _evSelect, _evExport;
        private readonly RunHandler _runHandler;

        /// <summary>
        /// The Select buttons set A or B before raising _evSelect, and SelectHandler resets the
        /// value to Both in its finally blocks. Both is treated the same as A, because the handler
        /// only checks for B.
        /// </summary>
        private SelectSide _selectSide = SelectSide.Both;

        /// <summary>
        /// _color1 paints the element on the side the user clicked and _color2 paints its partner.
        /// The defaults are pure red and pure blue, and LoadInitials and LoadSettingsSafe fall back
        /// to the same values.
        /// </summary>
        private Color _color1 = new Color(255, 0, 0);
        private Color _color2 = new Color(0, 0, 255);

        public ClashDetectionDialog(UIApplication uiapp)
        {
            _uiapp = uiapp;
            _uidoc = uiapp.ActiveUIDocument;
            _doc = _uidoc.Document;

            Title = "TorsaNix — ClashDetection";
            Width = 1120;
            Height = 760;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Both files sit in the personal documents folder. The status file name is also the
            // name Save Status offers, so a file saved there under that name is the one read at
            // startup and by Reload Status.
            var saveDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            _jsonPath = Path.Combine(saveDir, "TorsaNix.ClashStatus.json");
            _settingsPath = Path.Combine(saveDir, "TorsaNix.ClashSettings.json");

            // Each handler is created once per window and reused for every raise. RunHandler is
            // also kept as a field because BtnRun_Click must call Configure on it before each
            // Raise.
            _runHandler = new RunHandler(this);
            _evRun = ExternalEvent.Create(_runHandler);
            _evSelect = ExternalEvent.Create(new SelectHandler(this));
            _evExport = ExternalEvent.Create(new ExportHandler(this));

            // BuildUI must run first, because LoadInitials fills and reads the controls it
            // creates.
            BuildUI();
            LoadInitials();
            // Settings are also saved when the window closes, so the last state is kept even if
            // Run was never pressed.
            Closed += (s, e) => SaveSettingsSafe();
        }

        #region Engine helpers (host + links)
        /// <summary>
        /// Runs inside RunHandler.Execute. It builds one shared pool of elements, filters it into
        /// sources A and B, and tests every A–B pair, which costs |A|×|B| bounding-box comparisons.
        /// It returns records numbered from 1. distanceFeet is in feet, already converted from the
        /// millimetre field.
        /// </summary>
        internal List<ClashRecord> RunClashEngine(
            UIApplication app,
            double distanceFeet,
            CompareRule rule,
            bool includeHost,
            bool includeLinks,
            int? worksetIdInt,
            SourceFilterSpec specA,
            SourceFilterSpec specB)
        {
            // Uses the document that is active when the event runs, not the _doc captured at
            // construction.
            var doc = app.ActiveUIDocument.Document;

            List<Element> hostPool = new List<Element>();
            // The host pool holds every non-type element that has a category. Elements without a
            // category could never pass the category filter.
            if (includeHost)
            {
                IEnumerable<Element> hostAll = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e?.Category != null);
                hostPool.AddRange(hostAll);
            }

            // With links included, the pool gains the RevitLinkInstance elements themselves. Each
            // link is then compared as one element by its own bounding box, and GetLinkNameIfAny
            // gives a link name only for these elements.
            if (includeLinks)
            {
                var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<Element>();
                hostPool.AddRange(links);
            }

            // Both sources come from the same pool, so one element can land in both. The a.Id ==
            // b.Id check stops an element clashing with itself, but a pair present in both lists
            // is reported once for each order.
            List<Element> srcA = BuildSourceElements(doc, hostPool, worksetIdInt, specA);
            List<Element> srcB = BuildSourceElements(doc, hostPool, worksetIdInt, specB);

            var list = new List<ClashRecord>();

            for (int i = 0; i < srcA.Count; i++)
            {
                var a = srcA[i];
                // Passing null asks for the model bounding box. Elements without one are skipped
                // and never appear in results. A's box is fetched once, outside the inner loop.
                var aBox = a.get_BoundingBox(null);
                if (aBox == null) continue;

                for (int j = 0; j < srcB.Count; j++)
                {
                    var b = srcB[j];
                    if (a.Id == b.Id) continue;

                    var bBox = b.get_BoundingBox(null);
                    if (bBox == null) continue;

                    // Positive values mean the boxes are apart and negative values mean they
                    // interpenetrate. See SignedBBoxDistance.
                    double gap = SignedBBoxDistance(aBox, bBox);

                    bool hit;
                    switch (rule)
                    {
                        // With the default 0 mm, Less reports only pairs whose boxes overlap,
                        // since overlap gives a negative gap. Boxes that merely touch give 0 and
                        // are not reported. Greater reports every pair farther apart than the
                        // value, which can be most of the model.
                        case CompareRule.Less: hit = gap < distanceFeet; break;
                        case CompareRule.Greater: hit = gap > distanceFeet; break;
                        // The tolerance equals 1/304.8 feet, which is 1 mm under the same 304.8
                        // factor used for the distance field. With 10 mm entered, gaps from 9 mm
                        // to 11 mm count as equal.
                        case CompareRule.Equal: hit = Math.Abs(gap - distanceFeet) <= 1 / 304.8; break;
                        default: hit = false; break;
                    }

                    if (!hit) continue;

                    // DistanceMm converts feet to millimetres and rounds to one decimal. For
                    // example, a gap of -0.01 ft becomes -3.048 and then -3.0, meaning 3 mm of
                    // overlap. Status starts as Clash, and RunHandler then overlays any stored
                    // status.
                    list.Add(new ClashRecord
                    {
                        AId = a.Id,
                        BId = b.Id,
                        ACategory = SafeCategoryName(a),
                        BCategory = SafeCategoryName(b),
                        ALinkName = GetLinkNameIfAny(a),
                        BLinkName = GetLinkNameIfAny(b),
                        DistanceMm = Math.Round(gap * 304.8, 1),
                        Status = ClashStatus.Clash
                    });
                }
            }

            // Numbering happens after all pairs are collected, so Index follows A-then-B loop
            // order and starts at 1.
            for (int i = 0; i < list.Count; i++) list[i].Index = i + 1;
            return list;
        }
        #endregion

        /// <summary>
        /// Filters the pool in three stages: workset, then category, then parameter. The query
        /// stays deferred until ToList at the end, and the parameter lambda captures spec and the
        /// trimmed name and value.
        /// </summary>
        private List<Element> BuildSourceElements(Document doc, IEnumerable<Element> basePool, int? worksetIdInt, SourceFilterSpec spec)
        {
            IEnumerable<Element> q = basePool;
            // Only elements whose WorksetId equals the chosen one survive. Elements whose
            // WorksetId cannot be read are dropped.
            if (worksetIdInt.HasValue)
            {
                var wsId = new WorksetId(worksetIdInt.Value);
                q = q.Where(e => IsInWorkset(e, wsId));
            }

            var catSet = spec?.Categories;
            // The category filter runs in both modes. In By Parameter mode the parameter test
            // therefore narrows the chosen categories rather than replacing them.
            q = ApplyCategoryFilter(q, catSet);

            // A blank or missing parameter name, which happens when no name is selected, skips
            // this stage and leaves a category-only result.
            if (spec != null && spec.Mode == FilterMode.ByParameter && !string.IsNullOrWhiteSpace(spec.ParamName))
            {
                string pname = spec.ParamName.Trim();
                string pval = spec.ParamValue?.Trim() ?? string.Empty;

                q = q.Where(e =>
                {
                    try
                    {
                        Parameter p = e.LookupParameter(pname);
                        if (p == null) return false;

                        // String parameters are compared by AsString. Other storage types, or a
                        // null string, use AsValueString, the formatted display text. An empty
                        // search value with Equals matches elements whose parameter has no text.
                        // With Contains it matches every element that has the parameter, since
                        // IndexOf("") is 0.
                        string pv = p.StorageType == StorageType.String ? p.AsString() : null;
                        if (pv == null) pv = p.AsValueString();
                        pv = pv ?? string.Empty;

                        if (spec.ParamOperation == ParamOp.Equals)
                            return string.Equals(pv, pval, StringComparison.OrdinalIgnoreCase);
                        else
                            return pv.IndexOf(pval, StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    catch { return false; }
                });
            }

            return q.ToList();
        }

        /// <summary>
        /// Used as a filter predicate. A null element or a failing WorksetId read counts as not in
        /// the workset.
        /// </summary>
        private static bool IsInWorkset(Element e, WorksetId wsId)
        {
            try { return e != null && e.WorksetId == wsId; }
            catch { return false; }
        }

        /// <summary>
        /// Falls back to the element's .NET type name when there is no category, and to "-" when
        /// the element is null or reading fails.
        /// </summary>
        private static string SafeCategoryName(Element e)
        {
            try { return e?.Category != null ? e.Category.Name : (e?.GetType().Name ?? "-"); }
            catch { return "-"; }
        }

        /// <summary>
        /// Only link instances get a name. Host elements give an empty string, which shows as an
        /// empty Link cell and an empty CSV field.
        /// </summary>
        private static string GetLinkNameIfAny(Element e)
        {
            try { return e is RevitLinkInstance li ? li.Name : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Compares axis-aligned Min/Max extents only. If the boxes are apart on any axis, the
        /// result is the straight-line distance across the gaps. For example, x gap 3 and y gap 4
        /// with z overlapping give 5. Otherwise it returns the smallest overlap, negated. For
        /// example, overlaps of 0.5, 1 and 2 give -0.5. Boxes that only touch give 0.
        /// </summary>
        private static double SignedBBoxDistance(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            double dx = AxisGap(a.Min.X, a.Max.X, b.Min.X, b.Max.X);
            double dy = AxisGap(a.Min.Y, a.Max.Y, b.Min.Y, b.Max.Y);
            double dz = AxisGap(a.Min.Z, a.Max.Z, b.Min.Z, b.Max.Z);

            bool separated = dx > 0 || dy > 0 || dz > 0;
            if (separated)
            {
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            else
            {
                double ox = AxisOverlap(a.Min.X, a.Max.X, b.Min.X, b.Max.X);
                double oy = AxisOverlap(a.Min.Y, a.Max.Y, b.Min.Y, b.Max.Y);
                double oz = AxisOverlap(a.Min.Z, a.Max.Z, b.Min.Z, b.Max.Z);
                double minOverlap = Math.Min(ox, Math.Min(oy, oz));
                return -minOverlap;
            }
        }

        /// <summary>
        /// Gives the empty space between two intervals, or 0 if they touch or overlap. For example,
        /// [0,1] and [3,4] give 2, in either argument order.
        /// </summary>
        private static double AxisGap(double aMin, double aMax, double bMin, double bMax)
        {
            if (aMax < bMin) return bMin - aMax;
            if (bMax < aMin) return aMin - bMax;
            return 0.0;
        }

        /// <summary>
        /// Gives the length shared by two intervals. For example, [0,2] and [1,5] give lo 2 and hi
        /// 1, so 1. Disjoint intervals give a negative difference, which is clamped to 0.
        /// </summary>
        private static double AxisOverlap(double aMin, double aMax, double bMin, double bMax)
        {
            double lo = Math.Min(aMax, bMax);
            double hi = Math.Max(aMin, bMin);
            double ov = lo - hi;
            return ov > 0 ? ov : 0.0;
        }

        /// <summary>
        /// Shows a borderless, transparent message window that closes itself after durationMs. It
        /// uses Show rather than ShowDialog, so the calling handler returns at once.
        /// </summary>
        private void ShowToast(string message, int durationMs)
        {
            var toast = new Window
            {
                Topmost = true,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 30, 30, 30)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                }
            };

            toast.Content = border;

            // Positioning waits for Loaded because the toast's ActualWidth is only known after
            // layout. The toast is centred horizontally over the dialog, 10% of the dialog's
            // height below its top. If the dialog cannot be mapped to screen coordinates, it is
            // placed in the work area instead, centred and one third down.
            toast.Loaded += (s, e) =>
            {
                try
                {
                    Topmost = true;
                    var p = this.PointToScreen(new Point(0, 0));
                    double w = this.ActualWidth > 0 ? this.ActualWidth : this.Width;
                    double h = this.ActualHeight > 0 ? this.ActualHeight : this.Height;
                    toast.Left = p.X + (w - toast.ActualWidth) / 2.0;
                    toast.Top = p.Y + h * 0.10;
                }
                catch
                {
                    Rect wa = SystemParameters.WorkArea;
                    toast.Left = wa.Left + (wa.Width - toast.ActualWidth) / 2;
                    toast.Top = wa.Top + (wa.Height - toast.ActualHeight) / 3;
                }
            };

            // The timer stops itself on its first tick, so Close is attempted exactly once. Any
            // error from closing is ignored.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try { toast.Close(); } catch { }
            };

            toast.Show();
            timer.Start();
        }

        #region UI
        /// <summary>
        /// Builds the whole control tree in code. The DockPanel's children are added bottom bar
        /// first, then the options box, and the Source/results grid last, so LastChildFill gives
        /// the grid all remaining space.
        /// </summary>
        private void BuildUI()
        {
            var root = new DockPanel { LastChildFill = true, Margin = new Thickness(10) };

            var bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };

            btnRun = new Button { Content = "Run", Width = 120, Margin = new Thickness(0, 0, 10, 0) };
            btnSaveStatus = new Button { Content = "Save Status (JSON)", Width = 160, Margin = new Thickness(0, 0, 10, 0) };
            btnLoadStatus = new Button { Content = "Load Status (JSON)...", Width = 170, Margin = new Thickness(0, 0, 10, 0) };
            btnReloadStatus = new Button { Content = "Reload Status", Width = 140, Margin = new Thickness(0, 0, 10, 0) };
            btnExport = new Button { Content = "Export (Excel)", Width = 200, Margin = new Thickness(0, 0, 10, 0) };
            btnSettings = new Button { Content = "Settings", Width = 120 };

            btnRun.Click += BtnRun_Click;
            btnSaveStatus.Click += BtnSaveStatus_Click;
            btnLoadStatus.Click += BtnLoadStatus_Click;
            btnReloadStatus.Click += BtnReloadStatus_Click;
            // Export goes through an ExternalEvent and so runs later in API context. Settings
            // opens its window directly on the UI thread.
            btnExport.Click += (s, e) => _evExport.Raise();
            btnSettings.Click += (s, e) => OpenSettings();

            bottom.Children.Add(btnRun);
            bottom.Children.Add(btnSaveStatus);
            bottom.Children.Add(btnLoadStatus);
            bottom.Children.Add(btnReloadStatus);
            bottom.Children.Add(btnExport);
            bottom.Children.Add(btnSettings);

            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var topBox = new GroupBox { Header = "Options", Margin = new Thickness(0, 0, 0, 8) };
            var topPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(6) };

            var row0 = new StackPanel { Orientation = Orientation.Horizontal };
            chkIncludeHost = new CheckBox { Content = "Include Active Document", IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
            chkIncludeLinks = new CheckBox { Content = "Include Revit Links", IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
            row0.Children.Add(chkIncludeHost);
            row0.Children.Add(chkIncludeLinks);

            var row1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            chkUseActiveWorkset = new CheckBox { Content = "Filter by Active Workset", Margin = new Thickness(0, 0, 8, 0) };
            cbWorkset = new ComboBox { Width = 200, IsEnabled = false, Margin = new Thickness(8, 0, 14, 0) };
            chkUseActiveWorkset.Checked += (s, e) => cbWorkset.IsEnabled = true;
            chkUseActiveWorkset.Unchecked += (s, e) => cbWorkset.IsEnabled = false;

            // The item order here must match the mapping in BtnRun_Click (0 Less, 1 Greater, 2
            // Equal) and the RuleIndex value stored in settings.
            cbRule = new ComboBox { Width = 240, Margin = new Thickness(14, 0, 6, 0) };
            cbRule.Items.Add("Clash if distance <");
            cbRule.Items.Add("Clash if distance >");
            cbRule.Items.Add("Clash if distance =");
            cbRule.SelectedIndex = 0;

            row1.Children.Add(chkUseActiveWorkset);
            row1.Children.Add(new TextBlock { Text = "Workset:", VerticalAlignment = VerticalAlignment.Center });
            row1.Children.Add(cbWorkset);
            row1.Children.Add(cbRule);
            row1.Children.Add(new TextBlock { Text = "Distance (mm):", VerticalAlignment = VerticalAlignment.Center });
            // Entered in millimetres and read only when Run is clicked. Text that does not parse
            // counts as 0.
            tbDistanceMm = new TextBox { Width = 70, Text = "0", Margin = new Thickness(6, 0, 0, 0) };
            row1.Children.Add(tbDistanceMm);

            topPanel.Children.Add(row0);
            topPanel.Children.Add(row1);

            topBox.Content = topPanel;
            DockPanel.SetDock(topBox, Dock.Top);
            root.Children.Add(topBox);

            // Five rows: Source A, a 5-pixel splitter, Source B, another splitter, and the results
            // grid. The three content rows share space equally, and each splitter resizes the rows
            // on either side of it.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var boxA = new GroupBox { Header = "Source A" };
            var gridA = new Grid(); boxA.Content = gridA;
            gridA.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridA.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var colA1 = new StackPanel { Margin = new Thickness(6) };
            colA1.Children.Add(new TextBlock { Text = "Filter Mode:" });
            cbModeA = new ComboBox { Width = 160, Margin = new Thickness(0, 2, 0, 8) };
            cbModeA.Items.Add("By Category");
            cbModeA.Items.Add("By Parameter");
            cbModeA.SelectedIndex = 0;
            colA1.Children.Add(cbModeA);

            colA1.Children.Add(new TextBlock { Text = "Categories:" });
            var colA1Grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            colA1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colA1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            colA1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Extended selection lets Add and Remove move several categories at once.
            lbCatsAAvail = new ListBox { Height = 220, SelectionMode = SelectionMode.Extended, Margin = new Thickness(0, 0, 6, 0) };
            lbCatsAAvail.ItemsSource = _catsAAvail;
            lbCatsAChosen = new ListBox { Height = 220, SelectionMode = SelectionMode.Extended, Margin = new Thickness(6, 0, 0, 0) };
            lbCatsAChosen.ItemsSource = _catsAChosen;

            var midA = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            btnAddA = new Button { Content = "Add →", Margin = new Thickness(0, 0, 0, 6), Width = 110 };
            btnRemoveA = new Button { Content = "← Remove", Margin = new Thickness(0, 0, 0, 6), Width = 110 };
            btnClearA = new Button { Content = "Clear", Width = 110 };
            // Each click passes the ListBox's current selection. MoveItems takes a snapshot of it
            // before changing either list.
            btnAddA.Click += (s, e) => MoveItems(_catsAAvail, _catsAChosen, lbCatsAAvail.SelectedItems.Cast<string>());
            btnRemoveA.Click += (s, e) => MoveItems(_catsAChosen, _catsAAvail, lbCatsAChosen.SelectedItems.Cast<string>());
            btnClearA.Click += (s, e) => _catsAChosen.Clear();
            midA.Children.Add(btnAddA);
            midA.Children.Add(btnRemoveA);
            midA.Children.Add(btnClearA);

            colA1Grid.Children.Add(lbCatsAAvail);
            Grid.SetColumn(lbCatsAAvail, 0);
            colA1Grid.Children.Add(midA);
            Grid.SetColumn(midA, 1);
            colA1Grid.Children.Add(lbCatsAChosen);
            Grid.SetColumn(lbCatsAChosen, 2);

            colA1.Children.Add(colA1Grid);

            var colA2 = new StackPanel { Margin = new Thickness(6) };
            colA2.Children.Add(new TextBlock { Text = "Parameter Filter:" });
            // Not editable, so only names found on sampled elements can be chosen.
            // TryPopulateParamsForA fills it.
            cbParamNameA = new ComboBox { Width = 220, Margin = new Thickness(0, 2, 0, 4), IsEditable = false };
            colA2.Children.Add(cbParamNameA);
            cbParamOpA = new ComboBox { Width = 160 };
            // Index 0 maps to ParamOp.Equals and any other index to Contains, both in BtnRun_Click
            // and in the saved ParamOpA value.
            cbParamOpA.Items.Add("Equals");
            cbParamOpA.Items.Add("Contains");
            cbParamOpA.SelectedIndex = 0;
            tbParamValueA = new TextBox { Margin = new Thickness(0, 4, 0, 0) };
            colA2.Children.Add(cbParamOpA);
            colA2.Children.Add(tbParamValueA);

            gridA.Children.Add(colA1);
            Grid.SetColumn(colA1, 0);
            gridA.Children.Add(colA2);
            Grid.SetColumn(colA2, 1);

            var boxB = new GroupBox { Header = "Source B", Margin = new Thickness(0, 8, 0, 0) };
            var gridB = new Grid(); boxB.Content = gridB;
            gridB.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridB.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var colB1 = new StackPanel { Margin = new Thickness(6) };
            colB1.Children.Add(new TextBlock { Text = "Filter Mode:" });
            cbModeB = new ComboBox { Width = 160, Margin = new Thickness(0, 2, 0, 8) };
            cbModeB.Items.Add("By Category");
            cbModeB.Items.Add("By Parameter");
            cbModeB.SelectedIndex = 0;
            colB1.Children.Add(cbModeB);

            colB1.Children.Add(new TextBlock { Text = "Categories:" });
            var colB1Grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            colB1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colB1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            colB1Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            lbCatsBAvail = new ListBox { Height = 220, SelectionMode = SelectionMode.Extended, Margin = new Thickness(0, 0, 6, 0) };
            lbCatsBAvail.ItemsSource = _catsBAvail;
            lbCatsBChosen = new ListBox { Height = 220, SelectionMode = SelectionMode.Extended, Margin = new Thickness(6, 0, 0, 0) };
            lbCatsBChosen.ItemsSource = _catsBChosen;

            var midB = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            btnAddB = new Button { Content = "Add →", Margin = new Thickness(0, 0, 0, 6), Width = 110 };
            btnRemoveB = new Button { Content = "← Remove", Margin = new Thickness(0, 0, 0, 6), Width = 110 };
            btnClearB = new Button { Content = "Clear", Width = 110 };
            btnAddB.Click += (s, e) => MoveItems(_catsBAvail, _catsBChosen, lbCatsBAvail.SelectedItems.Cast<string>());
            btnRemoveB.Click += (s, e) => MoveItems(_catsBChosen, _catsBAvail, lbCatsBChosen.SelectedItems.Cast<string>());
            btnClearB.Click += (s, e) => _catsBChosen.Clear();
            midB.Children.Add(btnAddB);
            midB.Children.Add(btnRemoveB);
            midB.Children.Add(btnClearB);

            colB1Grid.Children.Add(lbCatsBAvail);
            Grid.SetColumn(lbCatsBAvail, 0);
            colB1Grid.Children.Add(midB);
            Grid.SetColumn(midB, 1);
            colB1Grid.Children.Add(lbCatsBChosen);
            Grid.SetColumn(lbCatsBChosen, 2);

            colB1.Children.Add(colB1Grid);

            var colB2 = new StackPanel { Margin = new Thickness(6) };
            colB2.Children.Add(new TextBlock { Text = "Parameter Filter:" });
            cbParamNameB = new ComboBox { Width = 220, Margin = new Thickness(0, 2, 0, 4), IsEditable = false };
            colB2.Children.Add(cbParamNameB);
            cbParamOpB = new ComboBox { Width = 160 };
            cbParamOpB.Items.Add("Equals");
            cbParamOpB.Items.Add("Contains");
            cbParamOpB.SelectedIndex = 0;
            tbParamValueB = new TextBox { Margin = new Thickness(0, 4, 0, 0) };
            colB2.Children.Add(cbParamOpB);
            colB2.Children.Add(tbParamValueB);

            gridB.Children.Add(colB1);
            Grid.SetColumn(colB1, 0);
            gridB.Children.Add(colB2);
            Grid.SetColumn(colB2, 1);

            // dg does not exist until this call, and the lines below set its margin and place it
            // in row 4.
            BuildResultsGrid();

            Grid.SetRow(boxA, 0);
            grid.Children.Add(boxA);

            var splitter1 = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.LightGray, ResizeDirection = GridResizeDirection.Rows, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            Grid.SetRow(splitter1, 1);
            grid.Children.Add(splitter1);

            Grid.SetRow(boxB, 2);
            grid.Children.Add(boxB);

            var splitter2 = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.LightGray, ResizeDirection = GridResizeDirection.Rows, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            Grid.SetRow(splitter2, 3);
            grid.Children.Add(splitter2);

            dg.Margin = new Thickness(0, 8, 0, 8);
            Grid.SetRow(dg, 4);
            grid.Children.Add(dg);

            root.Children.Add(grid);
            Content = root;

            // These handlers are attached after the initial SelectedIndex values are set, so
            // building the UI does not trigger parameter lookups. Switching a source to By
            // Parameter fills its name list from the first chosen category.
            cbModeA.SelectionChanged += (s, e) => TryPopulateParamsForA();
            cbModeB.SelectionChanged += (s, e) => TryPopulateParamsForB();

            // In parameter mode, a selection change in the chosen list refreshes the names. The
            // names still come from the first chosen category, not from the selected one.
            lbCatsAChosen.SelectionChanged += (s, e) => { if (cbModeA.SelectedIndex == 1) TryPopulateParamsForA(); };
            lbCatsBChosen.SelectionChanged += (s, e) => { if (cbModeB.SelectedIndex == 1) TryPopulateParamsForB(); };
        }

        /// <summary>
        /// Moves the given names from one list to the other. Names are deduplicated ignoring case,
        /// a name is moved only if from contains it, and it is never added to to twice. For
        /// example, selecting Walls when to already holds Walls just removes it from from.
        /// </summary>
        private static void MoveItems(ObservableCollection<string> from, ObservableCollection<string> to, IEnumerable<string> items)
        {
            // Taking a list here matters because items is a lazy view of ListBox.SelectedItems.
            // Removing from the bound collection changes that selection, so enumerating it during
            // the loop would modify the collection being enumerated.
            var list = items?.Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
            foreach (var it in list)
            {
                if (from.Contains(it))
                {
                    if (!to.Contains(it)) to.Add(it);
                    from.Remove(it);
                }
            }
        }

        /// <summary>
        /// Does nothing outside parameter mode or with no chosen category, which leaves the
        /// previous name list in place. Only the first chosen category is sampled, and the first
        /// name is preselected so a run always has a name when any were found.
        /// </summary>
        private void TryPopulateParamsForA()
        {
            if (cbModeA.SelectedIndex != 1) return;
            var cat = _catsAChosen.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(cat)) return;

            var names = GetCategoryParameters(_doc, cat);
            cbParamNameA.ItemsSource = names;
            if (names.Count > 0) cbParamNameA.SelectedIndex = 0;
        }

        private void TryPopulateParamsForB()
        {
            if (cbModeB.SelectedIndex != 1) return;
            var cat = _catsBChosen.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(cat)) return;

            var names = GetCategoryParameters(_doc, cat);
            cbParamNameB.ItemsSource = names;
            if (names.Count > 0) cbParamNameB.SelectedIndex = 0;
        }

        /// <summary>
        /// Converts the millimetre text to feet with the 304.8 factor. For example, 50 becomes
        /// about 0.164 ft. Parsing uses the current culture, so the decimal separator follows the
        /// system settings.
        /// </summary>
        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            double distanceFeet = ParseDouble(tbDistanceMm.Text, 0) / 304.8;
            var rule = CompareRule.Less;
            if (cbRule.SelectedIndex == 1) rule = CompareRule.Greater;
            else if (cbRule.SelectedIndex == 2) rule = CompareRule.Equal;

            // The three checks each stop before anything is queued. Nothing reaches RunHandler
            // unless both sources have at least one chosen category.
            if (_catsAChosen.Count == 0 && _catsBChosen.Count == 0)
            {
                TaskDialog.Show("ClashDetection", "No categories selected.\nPlease select at least one model category for both Source A and Source B, then click Run.");
                return;
            }

            if (_catsAChosen.Count == 0)
            {
                TaskDialog.Show("ClashDetection", "Source A is empty.\nPlease select at least one model category for Source A before running clash detection.");
                return;
            }

            if (_catsBChosen.Count == 0)
            {
                TaskDialog.Show("ClashDetection", "Source B is empty.\nPlease select at least one model category for Source B before running clash detection.");
                return;
            }

            // The set ignores case, matching how ApplyCategoryFilter looks up element category
            // names.
            HashSet<string> catA = new HashSet<string>(_catsAChosen, StringComparer.OrdinalIgnoreCase);
            if (catA.Count == 0) catA = null;

            // ParamName is null when the combo has no selection. BuildSourceElements then applies
            // no parameter filter, even in By Parameter mode.
            var specA = new SourceFilterSpec
            {
                Mode = (cbModeA.SelectedIndex == 1) ? FilterMode.ByParameter : FilterMode.ByCategory,
                Categories = catA,
                ParamName = cbParamNameA.SelectedItem as string,
                ParamOperation = (cbParamOpA.SelectedIndex == 0) ? ParamOp.Equals : ParamOp.Contains,
                ParamValue = tbParamValueA.Text ?? ""
            };

            HashSet<string> catB = new HashSet<string>(_catsBChosen, StringComparer.OrdinalIgnoreCase);
            if (catB.Count == 0) catB = null;

            var specB = new SourceFilterSpec
            {
                Mode = (cbModeB.SelectedIndex == 1) ? FilterMode.ByParameter : FilterMode.ByCategory,
                Categories = catB,
                ParamName = cbParamNameB.SelectedItem as string,
                ParamOperation = (cbParamOpB.SelectedIndex == 0) ? ParamOp.Equals : ParamOp.Contains,
                ParamValue = tbParamValueB.Text ?? ""
            };

            // Configure only stores these values, and RunHandler reads them when Revit runs the
            // event. A second click before then overwrites them. The workset id is null when the
            // checkbox is off or no workset is picked, which turns the workset filter off.
            _runHandler.Configure(
                distanceFeet,
                rule,
                chkIncludeHost.IsChecked == true,
                chkIncludeLinks.IsChecked == true,
                chkUseActiveWorkset.IsChecked == true ? (cbWorkset.SelectedItem as Workset)?.Id.IntegerValue : null,
                specA,
                specB);

            // Settings are written on every Run, before the run itself is queued.
            SaveSettingsSafe();
            _evRun.Raise();
        }

        /// <summary>
        /// Writes only Key and Status for the current results, so Assign text is not kept. With no
        /// results, the file holds just an empty object.
        /// </summary>
        private void BtnSaveStatus_Click(object sender, RoutedEventArgs e)
        {
            var list = _results.ConvertAll(r => new ClashStatusRecord
            {
                Key = r.Key,
                Status = r.Status
            });

            string json = BuildStatusJson(list);

            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Status JSON",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                FileName = "TorsaNix.ClashStatus.json"
            };

            if (sfd.ShowDialog() == true)
            {
                File.WriteAllText(sfd.FileName, json, Encoding.UTF8);
                TaskDialog.Show("ClashDetection", "Statuses saved to:\n" + sfd.FileName);
            }
        }

        /// <summary>
        /// LoadStatusFromPath replaces the whole map with the file's contents. Matching rows then
        /// take the loaded status and other rows keep theirs. Resetting ItemsSource makes the grid
        /// re-read the changed records.
        /// </summary>
        private void BtnLoadStatus_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Load Status JSON",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
            };

            if (ofd.ShowDialog() == true)
            {
                LoadStatusFromPath(ofd.FileName);

                for (int i = 0; i < _results.Count; i++)
                {
                    if (_statusMap.TryGetValue(_results[i].Key, out ClashStatus s))
                        _results[i].Status = s;
                }

                dg.ItemsSource = null;
                dg.ItemsSource = _results;

                TaskDialog.Show("ClashDetection", "Statuses loaded from:\n" + ofd.FileName);
            }
        }

        /// <summary>
        /// Same as Load Status, but reads the default file in the documents folder without asking
        /// for a path.
        /// </summary>
        private void BtnReloadStatus_Click(object sender, RoutedEventArgs e)
        {
            TryLoadStatus();
            foreach (var r in _results)
            {
                if (_statusMap.TryGetValue(r.Key, out ClashStatus s))
                    r.Status = s;
            }
            dg.ItemsSource = null;
            dg.ItemsSource = _results;
        }

        /// <summary>
        /// Returns fallback for null, empty or unparseable text, using the current culture's number
        /// format.
        /// </summary>
        private static double ParseDouble(string s, double fallback)
        {
            return double.TryParse(s, out double v) ? v : fallback;
        }

        /// <summary>
        /// Fills both available lists with the same sorted model-category names. It then fills the
        /// workset combo, reads stored statuses, and applies saved settings or defaults. Any
        /// failure while listing worksets leaves the combo empty.
        /// </summary>
        private void LoadInitials()
        {
            var cats = CollectHostCategories(_doc);
            _catsAAvail.Clear(); foreach (var c in cats) _catsAAvail.Add(c);
            _catsBAvail.Clear(); foreach (var c in cats) _catsBAvail.Add(c);
            // The chosen lists start empty, before LoadSettingsSafe restores the saved ones.
            _catsAChosen.Clear();
            _catsBChosen.Clear();

            try
            {
                var wss = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).ToList();
                cbWorkset.ItemsSource = wss;
                cbWorkset.DisplayMemberPath = "Name";
            }
            catch { }

            // Statuses from the default file are loaded at startup, so the first run already
            // carries them over.
            TryLoadStatus();

            // Defaults apply only when LoadSettingsSafe reports failure. It may already have set
            // some controls before an exception stopped it.
            if (!LoadSettingsSafe())
            {
                cbRule.SelectedIndex = 0;
                tbDistanceMm.Text = "0";
                _color1 = new Color(255, 0, 0);
                _color2 = new Color(0, 0, 255);
            }
        }

        /// <summary>
        /// The settings window is modal and owned by this window. New colours are taken and saved
        /// only when it closes with a true result.
        /// </summary>
        private void OpenSettings()
        {
            var dlg = new ClashSettingsWindow(_color1, _color2)
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                _color1 = dlg.ResultColor1;
                _color2 = dlg.ResultColor2;
                SaveSettingsSafe();
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Finds the first category whose name matches, ignoring case. It then reads parameter
        /// definition names from up to 80 of its element instances. The names are a
        /// case-insensitive union sorted alphabetically. On any exception, it returns whatever was
        /// gathered so far, and it returns an empty list if the category is unknown.
        /// </summary>
        private static List<string> GetCategoryParameters(Document doc, string categoryName)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Category cat = null;
                foreach (Category c in doc.Settings.Categories)
                {
                    if (string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase))
                    { cat = c; break; }
                }
                if (cat == null) return new List<string>();

                var sample = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .OfCategoryId(cat.Id)
                    .Take(80)
                    .ToList();

                foreach (var el in sample)
                {
                    foreach (Parameter p in el.Parameters)
                    {
                        var def = p.Definition;
                        if (def != null && !string.IsNullOrWhiteSpace(def.Name))
                            names.Add(def.Name);
                    }
                }
            }
            catch { }

            var list = names.ToList();
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Reuses a 3D view family type named Clashes, or duplicates the first 3D type under that
        /// name. Both Duplicate and CreateIsometric change the document, so callers must have a
        /// transaction open. It returns null when the document has no 3D view family type.
        /// </summary>
        private static View3D CreateIsometric3D(Document doc)
        {
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional &&
                                     string.Equals(x.Name, "Clashes", StringComparison.OrdinalIgnoreCase));
            if (vft == null)
            {
                var baseType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                 .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (baseType == null) return null;
                vft = baseType.Duplicate("Clashes") as ViewFamilyType;
            }
            return View3D.CreateIsometric(doc, vft.Id);
        }

        /// <summary>
        /// Template views are skipped, and the first case-insensitive name match wins. Returns null
        /// on any failure.
        /// </summary>
        private static View3D Find3DViewByName(Document doc, string name)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        /// <summary>
        /// Pads the box by offsetFeet on all six sides. An offset of 2 grows each dimension by 4
        /// feet. A null box stays null.
        /// </summary>
        private static BoundingBoxXYZ Expand(BoundingBoxXYZ bb, double offsetFeet)
        {
            if (bb == null) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(bb.Min.X - offsetFeet, bb.Min.Y - offsetFeet, bb.Min.Z - offsetFeet),
                Max = new XYZ(bb.Max.X + offsetFeet, bb.Max.Y + offsetFeet, bb.Max.Z + offsetFeet)
            };
        }

        /// <summary>
        /// Returns the smallest box that holds both. When one side is null it returns the other
        /// unchanged, and null only when both are null.
        /// </summary>
        private static BoundingBoxXYZ MergeBoundingBoxes(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                Max = new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z))
            };
        }

        /// <summary>
        /// Returns the first fill pattern that is a solid fill, or InvalidElementId when none is
        /// found or the lookup fails.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            try
            {
                var solid = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(x => x.GetFillPattern().IsSolidFill);

                return solid != null ? solid.Id : ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Colours the element's projection lines and surface foreground pattern. When a solid fill
        /// exists, it also sets that fill so the whole surface shows the colour. This sets the
        /// element's overrides in the view and needs an open transaction. Errors are swallowed,
        /// leaving the view unchanged.
        /// </summary>
        private static void ApplyColorOverride(Document doc, View view, ElementId id, Color color)
        {
            if (view == null || id == null || id == ElementId.InvalidElementId) return;
            var ogs = new OverrideGraphicSettings();
            try
            {
                ogs.SetProjectionLineColor(color);
                ogs.SetSurfaceForegroundPatternColor(color);

                ElementId solidId = GetSolidFillPatternId(doc);
                if (solidId != ElementId.InvalidElementId)
                    ogs.SetSurfaceForegroundPatternId(solidId);

                view.SetElementOverrides(id, ogs);
            }
            catch { }
        }

        /// <summary>
        /// The clicked side gets color1 and its partner gets color2. Invalid or null ids are
        /// skipped, so a missing partner leaves only one element coloured.
        /// </summary>
        private static void ApplyPairOverridesSelectedFirst(
            Document doc,
            View view,
            ElementId selected,
            ElementId other,
            Color color1,
            Color color2)
        {
            if (selected != null && selected != ElementId.InvalidElementId)
                ApplyColorOverride(doc, view, selected, color1);

            if (other != null && other != ElementId.InvalidElementId)
                ApplyColorOverride(doc, view, other, color2);
        }

        /// <summary>
        /// Produces text such as 255,0,0, which ParseColor reads back.
        /// </summary>
        private static string ColorToStr(Color c) => $"{c.Red},{c.Green},{c.Blue}";

        /// <summary>
        /// Needs exactly three comma-separated parts, each a byte. A value such as 300,0,0
        /// overflows and returns the fallback, as do null, empty or two-part text.
        /// </summary>
        private static Color ParseColor(string s, Color fallback)
        {
            try
            {
                var parts = (s ?? "").Split(',');
                if (parts.Length != 3) return fallback;
                byte r = byte.Parse(parts[0]);
                byte g = byte.Parse(parts[1]);
                byte b = byte.Parse(parts[2]);
                return new Color(r, g, b);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Writes one key=value line per setting, with category lists joined by ||. Values are
        /// written as entered. Any error, such as an unwritable path, is ignored.
        /// </summary>
        private void SaveSettingsSafe()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"IncludeHost={(chkIncludeHost.IsChecked == true ? "1" : "0")}");
                sb.AppendLine($"IncludeLinks={(chkIncludeLinks.IsChecked == true ? "1" : "0")}");
                sb.AppendLine($"UseActiveWorkset={(chkUseActiveWorkset.IsChecked == true ? "1" : "0")}");
                sb.AppendLine($"WorksetId={GetSelectedWorksetId()}");
                sb.AppendLine($"RuleIndex={cbRule.SelectedIndex}");
                sb.AppendLine($"DistanceMm={tbDistanceMm.Text ?? "0"}");

                sb.AppendLine($"ModeA={cbModeA.SelectedIndex}");
                sb.AppendLine($"CatsA={string.Join("||", _catsAChosen)}");
                sb.AppendLine($"ParamNameA={cbParamNameA.SelectedItem as string}");
                sb.AppendLine($"ParamOpA={cbParamOpA.SelectedIndex}");
                sb.AppendLine($"ParamValueA={tbParamValueA.Text}");

                sb.AppendLine($"ModeB={cbModeB.SelectedIndex}");
                sb.AppendLine($"CatsB={string.Join("||", _catsBChosen)}");
                sb.AppendLine($"ParamNameB={cbParamNameB.SelectedItem as string}");
                sb.AppendLine($"ParamOpB={cbParamOpB.SelectedIndex}");
                sb.AppendLine($"ParamValueB={tbParamValueB.Text}");

                sb.AppendLine($"Color1={ColorToStr(_color1)}");
                sb.AppendLine($"Color2={ColorToStr(_color2)}");

                File.WriteAllText(_settingsPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Splits each line at its first =, so ParamValueA=a=b gives the value a=b. Lines with no =
        /// or a leading = are skipped, keys ignore case, and a repeated key keeps its last value.
        /// It returns false if the file is missing or any step throws.
        /// </summary>
        private bool LoadSettingsSafe()
        {
            try
            {
                if (!File.Exists(_settingsPath)) return false;
                var lines = File.ReadAllLines(_settingsPath, Encoding.UTF8);
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ln in lines)
                {
                    int idx = ln.IndexOf('=');
                    if (idx <= 0) continue;
                    string key = ln.Substring(0, idx).Trim();
                    string val = (idx + 1) < ln.Length ? ln.Substring(idx + 1) : "";
                    map[key] = val;
                }

                chkIncludeHost.IsChecked = GetBool(map, "IncludeHost", true);
                chkIncludeLinks.IsChecked = GetBool(map, "IncludeLinks", true);
                chkUseActiveWorkset.IsChecked = GetBool(map, "UseActiveWorkset", false);

                int wsid = GetInt(map, "WorksetId", -1);
                // Only positive ids are looked up. Saving with no workset picked stores -1, which
                // leaves the combo unselected. The workset combo must already be filled, which
                // LoadInitials does before calling this.
                if (wsid > 0)
                {
                    try
                    {
                        var items = cbWorkset.ItemsSource as System.Collections.IEnumerable;
                        if (items != null)
                        {
                            foreach (var obj in items)
                            {
                                if (obj is Workset ws && ws.Id.IntegerValue == wsid)
                                {
                                    cbWorkset.SelectedItem = ws;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }

                cbRule.SelectedIndex = GetInt(map, "RuleIndex", 0);
                tbDistanceMm.Text = GetStr(map, "DistanceMm", "0");

                cbModeA.SelectedIndex = GetInt(map, "ModeA", 0);
                _catsAChosen.Clear();
                foreach (var c in SplitList(GetStr(map, "CatsA", ""))) _catsAChosen.Add(c);
                // Categories are restored before the parameter list is rebuilt, and the list is
                // rebuilt before SelectCombo looks for the saved name. Otherwise there would be
                // nothing to select.
                TryPopulateParamsForA();
                SelectCombo(cbParamNameA, GetStr(map, "ParamNameA", ""));
                cbParamOpA.SelectedIndex = GetInt(map, "ParamOpA", 0);
                tbParamValueA.Text = GetStr(map, "ParamValueA", "");

                cbModeB.SelectedIndex = GetInt(map, "ModeB", 0);
                _catsBChosen.Clear();
                foreach (var c in SplitList(GetStr(map, "CatsB", ""))) _catsBChosen.Add(c);
                TryPopulateParamsForB();
                SelectCombo(cbParamNameB, GetStr(map, "ParamNameB", ""));
                cbParamOpB.SelectedIndex = GetInt(map, "ParamOpB", 0);
                tbParamValueB.Text = GetStr(map, "ParamValueB", "");

                // Unreadable colour strings fall back to the same red and blue used as defaults.
                _color1 = ParseColor(GetStr(map, "Color1", ""), new Color(255, 0, 0));
                _color2 = ParseColor(GetStr(map, "Color2", ""), new Color(0, 0, 255));

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits on ||, drops empty segments and trims each part. For example, Walls||Doors gives
        /// Walls and Doors, and an empty string gives nothing.
        /// </summary>
        private static IEnumerable<string> SplitList(string s)
        {
            if (string.IsNullOrEmpty(s)) yield break;
            foreach (var part in s.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries))
                yield return part.Trim();
        }

        /// <summary>
        /// Matches ignoring case against the combo's current items. When nothing matches, the
        /// selection stays as it was, which after TryPopulateParams is the first name.
        /// </summary>
        private static void SelectCombo(ComboBox cb, string value)
        {
            if (cb == null || value == null) return;
            for (int i = 0; i < cb.Items.Count; i++)
            {
                var it = cb.Items[i] as string;
                if (string.Equals(it, value, StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns -1 as text when no workset is selected or its id cannot be read.
        /// </summary>
        private string GetSelectedWorksetId()
        {
            try
            {
                if (cbWorkset.SelectedItem is Workset ws)
                    return ws.Id.IntegerValue.ToString();
            }
            catch { }
            return "-1";
        }

        /// <summary>
        /// Only 1 or true (any case) read as true, and any other stored text reads as false. A
        /// missing key gives defVal.
        /// </summary>
        private static bool GetBool(Dictionary<string, string> map, string key, bool defVal)
        {
            if (!map.TryGetValue(key, out string v)) return defVal;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing key or a non-integer value gives defVal.
        /// </summary>
        private static int GetInt(Dictionary<string, string> map, string key, int defVal)
        {
            if (!map.TryGetValue(key, out string v)) return defVal;
            return int.TryParse(v, out int n) ? n : defVal;
        }

        /// <summary>
        /// A key that is present but empty returns the empty string, not defVal.
        /// </summary>
        private static string GetStr(Dictionary<string, string> map, string key, string defVal)
        {
            return map.TryGetValue(key, out string v) ? v : defVal;
        }

        /// <summary>
        /// Tints a column header and makes it semi-bold. A columns use a light blue tint and B
        /// columns a light amber tint, so the two sources are easy to tell apart.
        /// </summary>
        private static Style MakeHeaderStyle(Brush brush)
        {
            var s = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            s.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, brush));
            s.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.SemiBold));
            return s;
        }
        private static Style MakeCellStyle(Brush brush)
        {
            var s = new Style(typeof(DataGridCell));
            s.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, brush));
            return s;
        }

        /// <summary>
        /// Columns are defined by hand. Only Status and Assign are editable, since every other
        /// column is marked read-only. Single full-row selection keeps _selected to one record.
        /// </summary>
        private void BuildResultsGrid()
        {
            dg = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                Margin = new Thickness(0, 8, 0, 8),
                IsReadOnly = false,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow
            };

            // The selected row gets a pale yellow background and semi-bold text through a trigger
            // on IsSelected.
            var rowStyle = new Style(typeof(DataGridRow));
            var trigger = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            trigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 236, 153))));
            trigger.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.SemiBold));
            rowStyle.Triggers.Add(trigger);
            dg.RowStyle = rowStyle;

            var colHeadA = new SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 248, 255));
            var colHeadB = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 246, 229));

            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "#",
                Binding = new System.Windows.Data.Binding("Index"),
                IsReadOnly = true
            });

            // The ID cell is a template holding the id text and two buttons. Each button's
            // DataContext is the row's ClashRecord, which the click handlers read through
            // GetRecord.
            var colA_Id = new DataGridTemplateColumn
            {
                Header = "Source A — ID",
                HeaderStyle = MakeHeaderStyle(colHeadA),
                CellStyle = MakeCellStyle(colHeadA)
            };
            var tmplA = new DataTemplate();
            var spA = new FrameworkElementFactory(typeof(StackPanel));
            spA.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var txtA = new FrameworkElementFactory(typeof(TextBlock));
            txtA.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("AIdText"));
            txtA.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));

            var btnCopyA = new FrameworkElementFactory(typeof(Button));
            btnCopyA.SetValue(ContentControl.ContentProperty, "CopyID");
            btnCopyA.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            btnCopyA.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnCopyA));

            var btnSelA = new FrameworkElementFactory(typeof(Button));
            btnSelA.SetValue(ContentControl.ContentProperty, "Select");
            btnSelA.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnSelectA));

            spA.AppendChild(txtA);
            spA.AppendChild(btnCopyA);
            spA.AppendChild(btnSelA);

            tmplA.VisualTree = spA;
            colA_Id.CellTemplate = tmplA;

            dg.Columns.Add(colA_Id);
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "Source A — Category",
                Binding = new System.Windows.Data.Binding("ACategory") { TargetNullValue = "-", FallbackValue = "-" },
                IsReadOnly = true,
                HeaderStyle = MakeHeaderStyle(colHeadA),
                CellStyle = MakeCellStyle(colHeadA)
            });
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "Source A — Link",
                Binding = new System.Windows.Data.Binding("ALinkName"),
                IsReadOnly = true,
                HeaderStyle = MakeHeaderStyle(colHeadA),
                CellStyle = MakeCellStyle(colHeadA)
            });

            var colB_Id = new DataGridTemplateColumn
            {
                Header = "Source B — ID",
                HeaderStyle = MakeHeaderStyle(colHeadB),
                CellStyle = MakeCellStyle(colHeadB)
            };
            var tmplB = new DataTemplate();
            var spB = new FrameworkElementFactory(typeof(StackPanel));
            spB.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var txtB = new FrameworkElementFactory(typeof(TextBlock));
            txtB.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("BIdText"));
            txtB.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));

            var btnCopyB = new FrameworkElementFactory(typeof(Button));
            btnCopyB.SetValue(ContentControl.ContentProperty, "CopyID");
            btnCopyB.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            btnCopyB.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnCopyB));

            var btnSelB = new FrameworkElementFactory(typeof(Button));
            btnSelB.SetValue(ContentControl.ContentProperty, "Select");
            btnSelB.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnSelectB));

            spB.AppendChild(txtB);
            spB.AppendChild(btnCopyB);
            spB.AppendChild(btnSelB);

            tmplB.VisualTree = spB;
            colB_Id.CellTemplate = tmplB;

            dg.Columns.Add(colB_Id);
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "Source B — Category",
                Binding = new System.Windows.Data.Binding("BCategory") { TargetNullValue = "-", FallbackValue = "-" },
                IsReadOnly = true,
                HeaderStyle = MakeHeaderStyle(colHeadB),
                CellStyle = MakeCellStyle(colHeadB)
            });
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "Source B — Link",
                Binding = new System.Windows.Data.Binding("BLinkName"),
                IsReadOnly = true,
                HeaderStyle = MakeHeaderStyle(colHeadB),
                CellStyle = MakeCellStyle(colHeadB)
            });

            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "Distance (mm)",
                Binding = new System.Windows.Data.Binding("DistanceMm"),
                IsReadOnly = true
            });

            // Editing writes the chosen value back into ClashRecord.Status. Save Status and the
            // CSV export read that value from there.
            dg.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Status",
                SelectedItemBinding = new System.Windows.Data.Binding("Status") { Mode = System.Windows.Data.BindingMode.TwoWay },
                ItemsSource = new[] { ClashStatus.Clash, ClashStatus.InProgress, ClashStatus.Acceptable, ClashStatus.Solved }
            });

            // Free-text column that is bound two-way. It is exported to CSV but not saved in the
            // status JSON.
            dg.Columns.Add(new DataGridTextColumn
            {
                Header = "Assign",
                Binding = new System.Windows.Data.Binding("Assign") { Mode = System.Windows.Data.BindingMode.TwoWay },
                IsReadOnly = false
            });

            // Keeps _selected in step with the grid, so SelectHandler works on the row last
            // chosen.
            dg.SelectionChanged += (s, e) => _selected = dg.SelectedItem as ClashRecord;
        }

        /// <summary>
        /// Returns null when sender is not a FrameworkElement or is not bound to a ClashRecord.
        /// </summary>
        private static ClashRecord GetRecord(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as ClashRecord;
        }

        /// <summary>
        /// Copies the A id text. Clipboard errors, such as the clipboard being held by another
        /// process, are ignored.
        /// </summary>
        private void OnCopyA(object sender, RoutedEventArgs e)
        {
            var rec = GetRecord(sender);
            if (rec == null) return;
            try { Clipboard.SetText(rec.AIdText ?? string.Empty); } catch { }
        }

        private void OnCopyB(object sender, RoutedEventArgs e)
        {
            var rec = GetRecord(sender);
            if (rec == null) return;
            try { Clipboard.SetText(rec.BIdText ?? string.Empty); } catch { }
        }

        /// <summary>
        /// The record and side are set before raising the event, because SelectHandler reads both
        /// only when Revit runs it.
        /// </summary>
        private void OnSelectA(object sender, RoutedEventArgs e)
        {
            var rec = GetRecord(sender);
            if (rec == null) return;
            TryHighlightRow(rec);
            _selected = rec;
            _selectSide = SelectSide.A;
            try { _evSelect.Raise(); } catch { }
        }

        private void OnSelectB(object sender, RoutedEventArgs e)
        {
            var rec = GetRecord(sender);
            if (rec == null) return;
            TryHighlightRow(rec);
            _selected = rec;
            _selectSide = SelectSide.B;
            try { _evSelect.Raise(); } catch { }
        }

        /// <summary>
        /// UpdateLayout runs before ScrollIntoView so the row containers exist. Any failure is
        /// ignored, since highlighting is cosmetic.
        /// </summary>
        private void TryHighlightRow(ClashRecord rec)
        {
            try
            {
                dg.SelectedItem = rec;
                if (dg.Columns.Count > 0)
                    dg.CurrentCell = new DataGridCellInfo(rec, dg.Columns[0]);

                dg.UpdateLayout();
                dg.ScrollIntoView(rec);
                dg.Focus();
            }
            catch { }
        }
        #endregion

        #region ExternalEvent Handlers
        /// <summary>
        /// Holds the values set by Configure until Revit runs Execute. One instance is shared by
        /// every run.
        /// </summary>
        private class RunHandler : IExternalEventHandler
        {
            private readonly ClashDetectionDialog _dlg;
            private double _distanceFeet;
            private CompareRule _rule;
            private bool _includeHost, _includeLinks;
            private int? _worksetId;
            private SourceFilterSpec _specA, _specB;

            public RunHandler(ClashDetectionDialog dlg) { _dlg = dlg; }

            public void Configure(double distanceFeet, CompareRule rule, bool includeHost, bool includeLinks, int? worksetIdInt, SourceFilterSpec specA, SourceFilterSpec specB)
            {
                _distanceFeet = distanceFeet;
                _rule = rule;
                _includeHost = includeHost;
                _includeLinks = includeLinks;
                _worksetId = worksetIdInt;
                _specA = specA;
                _specB = specB;
            }

            /// <summary>
            /// Sets the dialog Topmost, runs the engine, carries stored statuses over by key,
            /// publishes the new list to the grid and shows a short toast with the count.
            /// </summary>
            public void Execute(UIApplication app)
            {
                try { _dlg.Topmost = true; } catch { }

                var list = _dlg.RunClashEngine(app, _distanceFeet, _rule, _includeHost, _includeLinks, _worksetId, _specA, _specB);

                // Statuses shown in the grid, edits included, go into the map before it is applied.
                foreach (var old in _dlg._results)
                    _dlg._statusMap[old.Key] = old.Status;

                foreach (var rec in list)
                {
                    if (_dlg._statusMap.TryGetValue(rec.Key, out ClashStatus s))
                        rec.Status = s;
                }

                _dlg._results = list;
                // Setting ItemsSource to null first forces the grid to rebuild its rows, because
                // the list raises no change notifications.
                _dlg.dg.ItemsSource = null;
                _dlg.dg.ItemsSource = _dlg._results;

                // Any rule other than Greater or Less is shown as =.
                string relText = _rule == CompareRule.Greater ? ">" :
                                 _rule == CompareRule.Less ? "<" : "=";
                _dlg.ShowToast($"Found {list.Count} results (Distance {relText} Value).", 1500);
            }

            public string GetName() => "TorsaNix.Clash.Run";
        }

        private class ExportHandler : IExternalEventHandler
        {
            private readonly ClashDetectionDialog _dlg;
            public ExportHandler(ClashDetectionDialog dlg) { _dlg = dlg; }
            public void Execute(UIApplication app) { _dlg.ExportClashResults(app); }
            public string GetName() { return "TorsaNix.Clash.Export"; }
        }

/// <summary>
/// Runs through ExportHandler in API context. With no results it only shows a message. Otherwise it
/// asks for a path and writes the CSV as UTF-8, and cancelling the save dialog writes nothing.
/// </summary>
internal void ExportClashResults(UIApplication app)
{
    if (_results == null || _results.Count == 0)
    {
        TaskDialog.Show("Export", "No results to export. Run the clash detection first.");
        return;
    }

    var sfd = new Microsoft.Win32.SaveFileDialog
    {
        Title = "Export Clash Report",
        Filter = "CSV (Excel) (*.csv)|*.csv|All files (*.*)|*.*",
        FileName = "ClashReport.csv"
    };

    if (sfd.ShowDialog() != true) return;

    var csv = BuildCsv(_results);
    File.WriteAllText(sfd.FileName, csv, Encoding.UTF8);

    TaskDialog.Show("Export",
        "Report exported to:\n" + sfd.FileName +
        "\n\nNote: 3D PNG snapshots are not generated in this version.");
}

        /// <summary>
        /// Shows the clicked clash in a 3D view named after the clicked element. An existing view
        /// with that name is updated, or else a new isometric view is created. In both cases the
        /// pair is boxed and coloured, the view is opened, and the clicked element is selected.
        /// </summary>
        private class SelectHandler : IExternalEventHandler
        {
            private readonly ClashDetectionDialog _dlg;
            public SelectHandler(ClashDetectionDialog dlg) { _dlg = dlg; }

            public void Execute(UIApplication app)
            {
                if (_dlg._selected == null) return;

                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;

                // Missing ids become InvalidElementId, for which GetElement returns null, so a
                // vanished element just drops out of the bounding box.
                ElementId idA = _dlg._selected.AId ?? ElementId.InvalidElementId;
                ElementId idB = _dlg._selected.BId ?? ElementId.InvalidElementId;

                var eA = doc.GetElement(idA);
                var eB = doc.GetElement(idB);
                if (eA == null && eB == null) return;

                // Any side other than B, including Both, treats A as the clicked element.
                bool sideIsB = (_dlg._selectSide == SelectSide.B);

                ElementId selected = sideIsB ? idB : idA;
                ElementId other = sideIsB ? idA : idB;

                // The name combines category and id text, so each element gets at most one clash
                // view. Clicking again reuses it instead of creating duplicates.
                string viewName = sideIsB
                    ? $"Clash {_dlg._selected.BCategory ?? "-"} {_dlg._selected.BIdText}"
                    : $"Clash {_dlg._selected.ACategory ?? "-"} {_dlg._selected.AIdText}";

                var existing = Find3DViewByName(doc, viewName);
                if (existing != null)
                {
                    try
                    {
                        // Shading, section box and colours are changed in one transaction. It is
                        // committed before the view change and selection, which need the edits in
                        // place.
                        using (var tx = new Transaction(doc, "TorsaNix — Update Clash View"))
                        {
                            tx.Start();

                            try { existing.DisplayStyle = DisplayStyle.Shading; } catch { }

                            var bbA = eA?.get_BoundingBox(null);
                            var bbB = eB?.get_BoundingBox(null);
                            var bbUnion = MergeBoundingBoxes(bbA, bbB);
                            if (bbUnion != null)
                            {
                                // The section box covers both elements plus 2 feet on every side.
                                var expanded = Expand(bbUnion, 2.0);
                                try { existing.IsSectionBoxActive = true; } catch { }
                                existing.SetSectionBox(expanded);
                            }

                            ApplyPairOverridesSelectedFirst(doc, existing, selected, other, _dlg._color1, _dlg._color2);

                            tx.Commit();
                        }

                        uidoc.RequestViewChange(existing);
                        // Only the clicked side's element is selected in Revit, while its partner
                        // is shown by colour alone.
                        uidoc.Selection.SetElementIds(new List<ElementId> { selected });
                    }
                    catch { }
                    finally
                    {
                        // Resetting in finally means the next grid-driven selection starts from
                        // Both, even after an error.
                        _dlg._selectSide = SelectSide.Both;
                    }
                    return;
                }

                View3D view = null;
                try
                {
                    using (var tx = new Transaction(doc, "TorsaNix — Clash 3D"))
                    {
                        tx.Start();
                        // If no 3D view family type exists, view stays null. The transaction then
                        // commits without changes and no view is opened.
                        view = CreateIsometric3D(doc);
                        if (view != null)
                        {
                            // An exception here or later skips Commit. Disposing the transaction
                            // then rolls back the new view, and the outer catch swallows the
                            // error.
                            view.Name = viewName;

                            var bbA = eA?.get_BoundingBox(null);
                            var bbB = eB?.get_BoundingBox(null);
                            var bbUnion = MergeBoundingBoxes(bbA, bbB);
                            if (bbUnion != null)
                            {
                                var expanded = Expand(bbUnion, 2.0);
                                try { view.IsSectionBoxActive = true; } catch { }
                                view.SetSectionBox(expanded);
                            }

                            try { view.DisplayStyle = DisplayStyle.Shading; } catch { }
                            ApplyPairOverridesSelectedFirst(doc, view, selected, other, _dlg._color1, _dlg._color2);
                        }
                        tx.Commit();
                    }

                    if (view != null)
                    {
                        uidoc.RequestViewChange(view);
                        uidoc.Selection.SetElementIds(new List<ElementId> { selected });
                    }
                }
                catch { }
                finally
                {
                    _dlg._selectSide = SelectSide.Both;
                }
            }

            public string GetName() { return "TorsaNix.Clash.Select"; }
        }
        #endregion

        /// <summary>
        /// Quotes a field if it contains a comma, quote or line break, and doubles inner quotes.
        /// For example, a,"b" becomes "a,""b""". Null or empty gives an empty field.
        /// </summary>
        private static string CsvEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            bool needQuote = s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0;
            if (s.IndexOf('"') >= 0) s = s.Replace("\"", "\"\"");
            return needQuote ? $"\"{s}\"" : s;
        }

        /// <summary>
        /// The header order must match the append order below. Ids are written without escaping,
        /// and DistanceMm uses the invariant culture, so 12.5 never becomes 12,5. Status is written
        /// as its enum name.
        /// </summary>
        private static string BuildCsv(List<ClashRecord> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Index,AId,ACategory,ALinkName,BId,BCategory,BLinkName,DistanceMm,Status,Assign");
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                sb.Append(r.Index).Append(",");
                sb.Append(r.AIdText).Append(",");
                sb.Append(CsvEscape(r.ACategory)).Append(",");
                sb.Append(CsvEscape(r.ALinkName)).Append(",");
                sb.Append(r.BIdText).Append(",");
                sb.Append(CsvEscape(r.BCategory)).Append(",");
                sb.Append(CsvEscape(r.BLinkName)).Append(",");
                sb.Append(r.DistanceMm.ToString(CultureInfo.InvariantCulture)).Append(",");
                sb.Append(r.Status).Append(",");
                sb.Append(CsvEscape(r.Assign ?? string.Empty));
                sb.AppendLine();
            }
            return sb.ToString();
        }

	/// <summary>
	/// Writes one "key": "status" pair per line, with a comma after every pair but the last.
	/// LoadStatusFromPath relies on exactly this one-pair-per-line layout.
	/// </summary>
	internal string BuildStatusJson(List<ClashStatusRecord> list)
	{
	    var sb = new StringBuilder();
	    sb.AppendLine("{");
	    for (int i = 0; i < list.Count; i++)
	    {
		var r = list[i];
		sb.Append("  \"").Append(r.Key).Append("\": \"").Append(r.Status).Append("\"");
		if (i < list.Count - 1) sb.Append(",");
		sb.AppendLine();
	    }
	    sb.AppendLine("}");
	    return sb.ToString();
	}

	/// <summary>
	/// Carries only the key and status that BtnSaveStatus_Click passes to BuildStatusJson.
	/// </summary>
	internal class ClashStatusRecord
	{
	    public string Key;
	    public ClashStatus Status;
	}

        /// <summary>
        /// Clears the map before anything else, so a missing or unreadable file leaves no stored
        /// statuses. It reads only lines starting with a quote and splits them on colons. For
        /// example, "k": "Solved", gives key k and value Solved. Enum.TryParse here matches case,
        /// so solved is skipped, as are unknown names.
        /// </summary>
        internal void LoadStatusFromPath(string path)
        {
            _statusMap.Clear();
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                var lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    var ln = lines[i].Trim();
                    if (!ln.StartsWith("\"")) continue;
                    var kv = ln.Split(':');
                    if (kv.Length < 2) continue;
                    var k = kv[0].Trim().Trim('"');
                    var v = kv[1].Trim().Trim(',').Trim().Trim('"');
                    if (Enum.TryParse<ClashStatus>(v, out ClashStatus s)) _statusMap[k] = s;
                }
            }
            catch { }
        }

        /// <summary>
        /// Loads from the fixed path in the documents folder.
        /// </summary>
        internal void TryLoadStatus()
        {
            LoadStatusFromPath(_jsonPath);
        }

/// <summary>
/// Collects the names of model categories, skipping null or unnamed ones and those that disallow
/// bound parameters and also have no valid id. It returns the distinct names, ignoring case and
/// sorted. Any exception returns the names gathered so far.
/// </summary>
internal static List<string> CollectHostCategories(Document doc)
{
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    try
    {
        foreach (Category c in doc.Settings.Categories)
        {
            if (c == null) continue;

            if (c.CategoryType != CategoryType.Model) continue;

            if (string.IsNullOrWhiteSpace(c.Name)) continue;

            if (!c.AllowsBoundParameters && (c.Id == null || c.Id == ElementId.InvalidElementId))
                continue;

            names.Add(c.Name);
        }
    }
    catch
    {
    }

    return names.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
}

        /// <summary>
        /// A null or empty set keeps every element, returned as a new list. Otherwise an element
        /// survives only if its category name is in the set, so elements without a category are
        /// dropped.
        /// </summary>
        internal static List<Element> ApplyCategoryFilter(IEnumerable<Element> list, ISet<string> selectedOrNull)
        {
            if (selectedOrNull == null || selectedOrNull.Count == 0) return list.ToList();

            return list.Where(e =>
            {
                var catName = e?.Category != null ? e.Category.Name : null;
                return !string.IsNullOrWhiteSpace(catName) && selectedOrNull.Contains(catName);
            }).ToList();
        }
    }
}
