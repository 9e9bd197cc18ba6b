/*
 * Opens 3DMM chunk files in a WPF window, lists their chunks and hands the selected chunk to a
 * shared template editor pane. The Open command scans the chosen file into CurrentFile. For a .3cn
 * file it also scans a same-named .3th file from the same folder into the editor's ThFile.
 * Choosing an item in PART_listView is bound into the QuadTreeObject data provider's first
 * parameter, and changing SelectedItem points the editor and preview pane at that chunk's main
 * container. MainWindowPresenterMethods.QuadTree gathers a chunk and everything its references
 * reach, and ranks them when a query is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

#region MainWindow
namespace Library3DMM
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Defaults to null and is assigned only when a scan returns a file, so a failed open keeps
        /// the previous file.
        /// </summary>
        public static readonly System.Windows.DependencyProperty CurrentFileProperty = System.Windows.DependencyProperty.Register("CurrentFile", typeof(_3DMMFile), typeof(MainWindow), new PropertyMetadata(null));

    public _3DMMFile CurrentFile
    {
        get => (_3DMMFile)this.GetValue(CurrentFileProperty);
        set => this.SetValue(CurrentFileProperty, value);
            }

        public static readonly System.Windows.DependencyProperty SelectedItemProperty = System.Windows.DependencyProperty.Register("SelectedItem", typeof(_3DMMChunk), typeof(MainWindow), new PropertyMetadata(null, new System.Windows.PropertyChangedCallback(OnSelectedItemChanged)));

                public _3DMMChunk SelectedItem
        {
            get => (_3DMMChunk)this.GetValue(SelectedItemProperty);
            set => this.SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Runs on every change of SelectedItem, but a null new value is skipped, so clearing the
        /// selection leaves the editor, preview pane and title as they were.
        /// </summary>
        private static void OnSelectedItemChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            MainWindow main = d as MainWindow;

            if (e.NewValue != e.OldValue && e.NewValue != null)
            {
                var container = _3DMMHelper.GetMainContainer(e.NewValue as _3DMMChunk);

                // Assigning only on a real change keeps the editor's DataContext when the
                // selection moves between chunks that share one main container.
                if (main.tmplEditor.DataContext != container)
                {
                    main.tmplEditor.DataContext = container;
                }

                // The static preview pane is pointed at this window's editor, then given the
                // selected chunk itself rather than its container.
                GenericPreviewPane.EditorPane = main.tmplEditor;
                GenericPreviewPane.SetDataContext(e.NewValue as _3DMMChunk);

                // When GetMainContainer returns null the title reads "DataContext: N/A"; otherwise
                // it shows the container's ToString text.
                main.txtblockTitle.Text = container == null ? "DataContext: N/A" : "DataContext: " + container.ToString();
            }
        }

        public static readonly System.Windows.DependencyProperty AppVersionProperty = System.Windows.DependencyProperty.Register("AppVersion", typeof(Version), typeof(MainWindow), new PropertyMetadata(null));

        public Version AppVersion
        {
            get => (Version)this.GetValue(AppVersionProperty);
            set => this.SetValue(AppVersionProperty, value);
            }

        /// <summary>
        /// FilterIndex is 1-based, so 5 preselects the "All Supported Files" entry, the only filter
        /// that also admits .vmm.
        /// </summary>
        internal readonly Microsoft.Win32.OpenFileDialog fileOpener = new Microsoft.Win32.OpenFileDialog
        {
            ValidateNames = true,
            CheckPathExists = true,
            Multiselect = false,
            Filter = "3CN files (*.3cn)|*.3cn|3TH files (*.3th)|*.3th|CHK files (*.chk)|*.chk|3DMM files (*.3cn, *.3th, *.chk, *.3mm)|*.3cn;*.3th;*.chk;*.3mm|All Supported Files (*.*)|*.3cn;*.3th;*.chk;*.3mm;*.vmm|All files (*.*)|*.*",
            FilterIndex = 5
        };
        /// <summary>
        /// One editor instance is reused for every opened file; the constructor places it inside
        /// PART_border.
        /// </summary>
        public readonly TMPLEditorPane tmplEditor = new TMPLEditorPane();

        public MainWindow()
        {
            InitializeComponent();

            this.AppVersion = new Version("2.0.0.0");

            PART_border.Child = tmplEditor;
            // TwoWay with BindsDirectlyToSource binds to the provider's MethodParameters instead
            // of its result, so picking an item writes it as parameter 0 and the provider
            // requeries with it.
            var objdp = Resources["QuadTreeObject"] as System.Windows.Data.ObjectDataProvider;
            var binding = new System.Windows.Data.Binding("MethodParameters[0]")
            {
                BindsDirectlyToSource = true,
                Mode = System.Windows.Data.BindingMode.TwoWay,
                Source = objdp
            };
            PART_listView.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, binding);
        }
        
        /// <summary>
        /// Pushes the double-clicked row's chunk into the inner list's selection; rows whose
        /// DataContext is not a chunk are ignored.
        /// </summary>
        private void ListViewItem_DoubleClick(object sender, MouseEventArgs e)
        {
            _3DMMChunk item = (sender as System.Windows.Controls.ListViewItem).DataContext as _3DMMChunk;

            if (item != null)
            {
                PART_listViewInner.SelectedItem = item;
            }
        }

        /// <summary>
        /// Runs when the bound list receives new data. The editor is cleared first, the outer list
        /// is hidden when it holds one chunk or fewer, and the first item is selected so the
        /// provider binding gets a parameter at once.
        /// </summary>
        private void PART_listView_TargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            tmplEditor.DataContext = null;
            var listView = sender as System.Windows.Controls.ListView;
            if (listView != null && listView.HasItems)
            {
                if (listView.ItemsSource.OfType<_3DMMChunk>().Count() <= 1)
                {
                    PART_listView.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PART_listView.Visibility = Visibility.Visible;
                }
                listView.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Only Open is enabled here; any other command keeps CanExecute at its default of false.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Open)
            {
                e.CanExecute = true;
            }
        }

        private void CommandBinding_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Open)
            {
                if (fileOpener.ShowDialog(this) == true)
                {
                    // Any exception from scanning ends in the generic message below. The nested
                    // try around the .3th lookup keeps a loaded .3cn even if that lookup throws.
                    try
                    {
                        //Attempt open:
                        _3DMMFile file = null;

                        // The extension is taken before the blank-name check. It decides the .3th
                        // lookup below, which runs only when the scan succeeded.
                        var extension = Path.GetExtension(fileOpener.FileName).ToUpper();

                        if (!string.IsNullOrWhiteSpace(fileOpener.FileName))
                            file = _3DMMFile.Scan(fileOpener.FileName);
                        else
                            return;

                        // After a successful scan the editor's ThFile and DataContext are reset,
                        // so nothing from the previous file stays bound.
                        if (file != null)
                        {
                            CurrentFile = file;
                            tmplEditor.ThFile = null;
                            tmplEditor.DataContext = null;
                        }
                        else
                        {
                            MessageBox.Show("The file you specified was not recognized as a 3DMM file.", "Wrong Format");
                        }

                        // Both sides were uppercased, so ".3cn" and ".3CN" both qualify.
                        if (file != null && extension == ".3CN")
                        {
                            try
                            {
                                // For "C:\x\Scene.3cn" this gives "SCENE" and "C:\x", and the
                                // filter below keeps "scene.3th" or "SCENE.3TH" whatever their
                                // case.
                                string origName = Path.GetFileNameWithoutExtension(fileOpener.FileName).ToUpper();
                                string origFolder = Path.GetDirectoryName(fileOpener.FileName);
                                // Lists the .3th files inside the target directory that match the opened file's name
                                var existingFiles = Directory.EnumerateFiles(origFolder, "*.3th")
                                                        .Select(a => Path.GetFileName(a))
                                                        .Where(a => a.ToUpper() == origName + ".3TH")
                                                        .ToList();
                                // If several names match, only the first one enumerated is
                                // scanned. A scan that returns null leaves ThFile null, as set
                                // above.
                                if (existingFiles.Count > 0)
                                {
                                    //Try to bind file:
                                    var file3th = _3DMMFile.Scan(Path.Combine(origFolder, existingFiles[0]));
                                    if (file3th != null)
                                    {
                                        //Found a 3th file:
                                        tmplEditor.ThFile = file3th;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch
                    {
                        // Shown for any exception from the scan, as well as for the failures the
                        // message itself names.
                        MessageBox.Show("We had trouble opening a file. It might be in use, or you might not have priveleges to view this file.");
                    }
                }
            }
        }

        /// <summary>
        /// Opens modally with this window as DataContext, so the extractor can bind to CurrentFile
        /// and the other properties here.
        /// </summary>
        private void ShowExtractor_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ChunkExtractor extractor = new ChunkExtractor(this) { DataContext = this };
            extractor.ShowDialog();
        }
    }

}
#endregion MainWindow

#region MainWindowPresenterMethods
namespace Library3DMM
{
    public class MainWindowPresenterMethods
    {
        /// <summary>
        /// Returns null for a null chunk. The main container's index in the file's chunk list
        /// becomes the skip value for resolving every reference in the walk.
        /// </summary>
        public IList<_3DMMChunk> QuadTree(_3DMMChunk main, string query)
        {
            if (main == null)
                return null;
            int containerIndex = main.File.Chunks.IndexOf(_3DMMHelper.GetMainContainer(main));
            // Distinct removes chunks reached through more than one reference path, so each
            // appears once and gets one score row.
            var parts = new ObservableCollection<_3DMMChunk>(QuadTreeWork(main, containerIndex).Distinct());
            if (string.IsNullOrWhiteSpace(query))
            {
                return parts;
            }
            // Scores are keyed by position in parts. Each word can add up to six points per chunk:
            // the type contains it or equals it, the string contains it or equals it, and the ID
            // text contains it or equals it. Type is compared as stored against the uppercased
            // word, the string case-insensitively and the ID as plain text. For "tmpl 5" and a
            // chunk of type "TMPL", ID 5 and an empty string, "tmpl" adds 2 from the type and "5"
            // adds 2 from the ID, for 4.
            var scores = new Dictionary<int, int>();
            // Empty words from doubled or trailing spaces are dropped, since an empty word is
            // contained in every type, string and ID.
            var words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int j = 0; j < words.Length; j++)
            {
                var q = words[j];

                for (int k = 0; k < parts.Count; k++)
                {
                    if (!scores.ContainsKey(k))
                        scores.Add(k, 0);

                    _3DMMChunk chunk = parts[k];
                    if (new string(chunk.Type).Contains(q.ToUpper()))
                        scores[k]++;
                    if (new string(chunk.Type) == q.ToUpper())
                        scores[k]++;
                    if (chunk.String.ToUpper().Contains(q.ToUpper()))
                        scores[k]++;
                    if (chunk.String.ToUpper() == q.ToUpper())
                        scores[k]++;
                    if (chunk.ID.ToString().Contains(q))
                        scores[k]++;
                    if (chunk.ID.ToString() == q)
                        scores[k]++;
                }
            }
            var qualifyingParts = new List<_3DMMChunk>();
            // OrderByDescending is stable, so equal scores keep the walk order. Zero scores are
            // dropped, and the filtered result is a plain List rather than an
            // ObservableCollection.
            var sortedScores = scores.OrderByDescending(e => e.Value).ToList();
            for (int j = 0; j < sortedScores.Count; j++)
            {
                var score = sortedScores[j];
                if (score.Value != 0)
                {
                    qualifyingParts.Add(parts[score.Key]);
                }
            }
            return qualifyingParts;
        }

        /// <summary>
        /// Depth-first list starting with the chunk itself and followed by everything its
        /// references reach, each reference resolved through UnfakeSkip with the same skip.
        /// A chunk already followed, as in a reference cycle, is listed but not followed again.
        /// </summary>
        private IList<_3DMMChunk> QuadTreeWork(_3DMMChunk chunk, int skip = 0, HashSet<_3DMMChunk> visited = null)
        {
            List<_3DMMChunk> items = new List<_3DMMChunk>();
            items.Add(chunk);
            visited = visited ?? new HashSet<_3DMMChunk>();
            // The reference count is tested first, so chunks without references are never put in
            // visited. Those chunks can be listed more than once, which the caller's Distinct
            // removes.
            if (chunk.References.Count == 0 || !visited.Add(chunk))
            {
                return items;
            }

            foreach (var item in chunk.References.Select(a => _3DMMHelper.UnfakeSkip(a, skip)))
            {
                // Each reference's subtree is appended in reference order, so the list is the
                // chunk first, then each branch in turn.
                items = new List<_3DMMChunk>(items.Concat(QuadTreeWork(item, skip, visited)));
            }
            return items;
        }
    }
}
#endregion MainWindowPresenterMethods

namespace Library3DMM
{
#region Properties
    namespace Properties
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal class Resources
        {

            private static global::System.Resources.ResourceManager resourceMan;

            private static global::System.Globalization.CultureInfo resourceCulture;

            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            internal Resources() { }

            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
            internal static global::System.Resources.ResourceManager ResourceManager
            {
                get
                {
                    if (resourceMan == null)
                    {
                        // Created on first access, then reused for every later lookup of
                        // "Library3DMM.Properties.Resources" in this assembly.
                        resourceMan = new global::System.Resources.ResourceManager("Library3DMM.Properties.Resources", typeof(Resources).Assembly);
                    }
                    return resourceMan;
                }
            }

            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
            internal static global::System.Globalization.CultureInfo Culture
            {
                get { return resourceCulture; }
                set { resourceCulture = value; }
            }
        }
    }

    namespace Properties
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
        internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
        {
            /// <summary>
            /// Synchronized wraps the single instance so that Default returns one settings object
            /// whose property access is thread-safe.
            /// </summary>
            private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

            public static Settings Default => defaultInstance;

            public Settings()
            {
            }
        }
    }
#endregion

#region Validate

    /// <summary>
    /// Four outcomes for a file path check, numbered from 0, so Empty has the value 3.
    /// </summary>
    public enum ValidateFilePathValues
    {
        ValidExists,
        Valid,
        Invalid,
        Empty
    }
#endregion
}
