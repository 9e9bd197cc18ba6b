/*
 * Writes chunks of the main window's loaded file to a folder, as raw bytes or, after a yes/no
 * prompt, converted to BMP images or OBJ models. The constructor ties MainWindow.CurrentFile to
 * the ChunkTypeGetter provider's parameter, so the type list follows the loaded file. Extract All
 * checks the folder through FilePathValidator, may open the folder browser, creates a missing
 * folder and passes every chunk to ExtractChunks, which filters by the selected type.
 * ConvertImages and ConvertModels start as null, are set by the first prompt of a run and are
 * cleared when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Media.Media3D;

namespace Library3DMM
{
    /// <summary>
    /// Interaction logic for ChunkExtractor.xaml
    /// </summary>
    public partial class ChunkExtractor : Window
    {
        /// <summary>
        /// Tri-state: null means the user has not yet been asked in this run, true converts BMDL
        /// chunks to OBJ, and false writes them raw. No default is given, so it starts as null.
        /// </summary>
        public static readonly DependencyProperty ConvertModelsProperty =
            DependencyProperty.Register("ConvertModels", typeof(bool?), typeof(ChunkExtractor));
        /// <summary>
        /// Same tri-state as ConvertModels, for the four image types that IsImage accepts.
        /// </summary>
        public static readonly DependencyProperty ConvertImagesProperty =
            DependencyProperty.Register("ConvertImages", typeof(bool?), typeof(ChunkExtractor));
        /// <summary>
        /// Text naming the chunk being asked about, decompressed, extracted or converted. It is
        /// reset to "" when a run ends.
        /// </summary>
        public static readonly DependencyProperty TitleExtraProperty =
            DependencyProperty.Register("TitleExtra", typeof(string), typeof(ChunkExtractor),
            new PropertyMetadata(""));
        /// <summary>
        /// Defaults to false. Only the raw-write path uses it, and ExtractChunks does not reset it.
        /// </summary>
        public static readonly DependencyProperty DecompressSectionsProperty =
            DependencyProperty.Register("DecompressSections", typeof(bool?), typeof(ChunkExtractor),
            new PropertyMetadata(false));
        MainWindow _MainWin;
        protected string installDir;
        public bool? ConvertModels
        {
            get { return (bool?)GetValue(ConvertModelsProperty); }
            set { SetValue(ConvertModelsProperty, value); }
        }
        public bool? ConvertImages
        {
            get { return (bool?)GetValue(ConvertImagesProperty); }
            set { SetValue(ConvertImagesProperty, value); }
        }
        public string TitleExtra
        {
            get { return (string)GetValue(TitleExtraProperty); }
            set { SetValue(TitleExtraProperty, value); }
        }
        public bool? DecompressSections
        {
            get { return (bool?)GetValue(DecompressSectionsProperty); }
            set { SetValue(DecompressSectionsProperty, value); }
        }
        public ObjectDataProvider ChunkTypeGetter { get; protected set; }
        public ObjectDataProvider FilePathValidator { get; protected set; }
        /// <summary>
        /// A single instance is kept, so its SelectedPath carries over from one browse to the next.
        /// </summary>
        internal readonly System.Windows.Forms.FolderBrowserDialog folderBrowser =
            new System.Windows.Forms.FolderBrowserDialog
        {
            ShowNewFolderButton = true,
            Description = "Choose output folder"
        };

        public ChunkExtractor(MainWindow mainWin)
        {
            InitializeComponent();
            FilePathValidator = this.Resources["FilePathValidator"] as ObjectDataProvider;
            ChunkTypeGetter = this.Resources["ChunkTypeGetter"] as ObjectDataProvider;

            // Two-way and bound directly to the provider, so a value written to the target becomes
            // the provider's first method argument. That argument is the file passed to
            // GetDistinctChunkTypes.
            Binding _selectedChunkTypeBinding = new Binding("MethodParameters[0]")
            {
                Source = ChunkTypeGetter,
                BindsDirectlyToSource = true,
                Mode = BindingMode.TwoWay
            };
            _MainWin = mainWin;
            _3DMMFile _oldCurrentFile = mainWin.CurrentFile;
            // SetBinding makes CurrentFile take the provider's current parameter, which would
            // replace the loaded file. Assigning the saved file back pushes it through the two-way
            // binding into the provider, so the type list is built from it.
            _MainWin.SetBinding(MainWindow.CurrentFileProperty, _selectedChunkTypeBinding);
            _MainWin.CurrentFile = _oldCurrentFile; // Do not remove this line or it will be BAD
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Open)
                e.CanExecute = true;
            // Extraction needs a main window, a loaded file and a chosen type, because
            // ExtractChunks filters on ChunkTypeSelector's value.
            if (e.Command == ChunkExtractorCommands.ExtractMultiple)
                e.CanExecute = _MainWin != null && _MainWin.CurrentFile != null &&
                    ChunkTypeSelector.SelectedItem != null;
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ChunkExtractorCommands.ExtractMultiple)
            {
                ValidateFilePathValues result = (ValidateFilePathValues)FilePathValidator.Data;
                // With no folder given, the browser opens first, so Extract All works without
                // typing a path.
                if (result == ValidateFilePathValues.Empty)
                    ShowBrowseDialog();

                // The validator's result is read again because choosing a folder changes the text
                // box. A cancelled dialog leaves it Empty, and the run stops.
                result = (ValidateFilePathValues)FilePathValidator.Data;
// ^ Re-read this variable and see if it was changed by the above code
                if (result == ValidateFilePathValues.Invalid || result == ValidateFilePathValues.Empty) return;
                string _savepath = txtboxSaveDirectory.Text;
                // Valid means the path is well formed but does not exist yet, so it is created.
                // ValidExists skips this step.
                if (result == ValidateFilePathValues.Valid)
                {
                    Directory.CreateDirectory(_savepath);
                }

                // Every chunk of the file is passed, and ExtractChunks narrows the list to the
                // selected type.
                ExtractChunks(_savepath, _MainWin.CurrentFile.Chunks.ToArray());
            }
        }

        /// <summary>
        /// Takes in a save path and chunks to be extracted;
        /// also decides if multiple chunks or just one chunk is to be extracted
        /// </summary>
        /// <param name="path">save path</param>
        /// <param name="quads">chunks to be extracted</param>
        public void ExtractChunks(string path, _3DMMChunk[] quads, bool multiple = true)
        {
            // Disabling the window blocks a second run while this one is prompting or writing. The
            // window is enabled again after the catch, even when an exception stopped the run.
            IsEnabled = false;
            // "[EVERYTHING]" is the first entry that GetDistinctChunkTypes adds, and it keeps all
            // chunks. With multiple false no filter is applied, so the caller's array is extracted
            // as given.
            if ((string)ChunkTypeSelector.SelectedValue != "[EVERYTHING]" & multiple)
                quads = quads.Where(a => new string(a.Type) == (string)ChunkTypeSelector.SelectedValue).ToArray();
// ^ Currently, this just filters out unwanted file types; if not multiple, expect Quads to be just one chunk.
            try
            {
                string _dePath = "";
                foreach (_3DMMChunk a in quads)
                {
                    IList<byte> chunkBytes = a.Source;
                    // The file name is the ID, then the chunk's string in brackets with invalid
                    // file-name characters removed, then the type as extension. For example ID 5,
                    // string "a:b" and type MBMP give "5 (ab).MBMP".
                    _dePath = System.IO.Path.Combine(path, a.ID + (string.IsNullOrEmpty(a.String) ? "" :
                        string.Format(" ({0})", new string(a.String.Where(c =>
                            !System.IO.Path.GetInvalidFileNameChars().Contains(c)).ToArray()))) +
                        '.' + new string(a.Type));
                    string t = new string(a.Type);
                    #region convert model options
                    // The question is asked only while the answer is null, so the first BMDL of a
                    // run decides for all later ones.
                    if (t == "BMDL" && ConvertModels == null)
                    {
                        TitleExtra = string.Format(" ({0})", a);
                        ShowModelConvertDialog();
// ^ Shows a dialog asking if user wants to convert models or if only raw chunks are desired
                    }
                    #endregion
                    #region convert image options
                    if (IsImage(t) && ConvertImages == null)
                    {
                        TitleExtra = string.Format(" ({0})", a);
                        ShowImageConvertDialog();
// ^ Ditto above comments for model options
                    }
                    #endregion
                    #region normal extraction version
                    // A chunk is written raw unless it is an image while ConvertImages is true, or
                    // a BMDL while ConvertModels is true. For example, a TMAP with ConvertImages
                    // false is written raw, but with ConvertImages true it falls through to
                    // conversion.
                    if ((ConvertImages != true ||
                        ConvertImages.Value == true && !IsImage(t)) &&
                        (ConvertModels != true ||
                        ConvertModels.Value == true && t != "BMDL"))
// ^ These conditionals skips this block if image or model conversions are requested and
// ...belongs to those convertible types
                    {
                        // Decompression applies only to raw output. The conversion branches get
                        // the chunk bytes unchanged.
                        if (DecompressSections == true)
                        {
                            TitleExtra = string.Format(" (Decompressing {0})", a);
                            chunkBytes = _3DMMHelper.DecompressSource(chunkBytes);
                        }
                        TitleExtra = string.Format(" (Extracting {0})", a);
                        File.WriteAllBytes(_dePath, chunkBytes.ToArray());
                        continue; // Moves onto next chunk
                    }
                    #endregion
                    #region conversion code
                    if (IsImage(t))
                    {
                        BitmapSource bmp = null;
                        BitmapEncoder be = null;
                        switch (t)
                        {
                            // Converted images keep the raw name and add ".bmp", so "5.MBMP" is
                            // saved as "5.MBMP.bmp". MBMP and THUM chunks are decoded with a
                            // palette looked up for this chunk.
                            case "MBMP":
                            case "THUM":
                                TitleExtra = string.Format(" (Converting {0})", a);
                                bmp = _3DMMHelper.MBMPtoImage(chunkBytes, false, _3DMMHelper.FindPaletteForChunk(a));
                                be = new BmpBitmapEncoder();
                                be.Frames.Add(BitmapFrame.Create(bmp));
                                using (Stream s = File.Create(_dePath + ".bmp"))
                                {
                                    be.Save(s);
                                    // Leaving through continue still disposes the stream before
                                    // the next chunk.
                                    continue;
                                }
                            case "TMAP":
                                TitleExtra = string.Format(" (Converting {0})", a);
                                // TMAP is decoded without a palette lookup.
                                bmp = _3DMMHelper.TMAPtoImage(chunkBytes, false);
                                be = new BmpBitmapEncoder();
                                be.Frames.Add(BitmapFrame.Create(bmp));
                                using (Stream s = File.Create(_dePath + ".bmp"))
                                {
                                    be.Save(s);
                                    continue;
                                }
                            case "ZBMP":
                                TitleExtra = string.Format(" (Converting {0})", a);
                                bmp = _3DMMHelper.ZBMPtoImage(chunkBytes, 0d);
                                be = new BmpBitmapEncoder();
                                be.Frames.Add(BitmapFrame.Create(bmp));
                                using (Stream s = File.Create(_dePath + ".bmp"))
                                {
                                    be.Save(s);
                                    continue;
                                }
                            default:
                                continue;
                        }
                    }
                    if (t == "BMDL")
                    {
                        TitleExtra = string.Format(" (Converting {0} to OBJ)", a);
                        // The model is converted from the chunk's Source into a mesh, then into
                        // OBJ text lines, written to the raw name plus ".obj".
                        string[] outText = _3DMMHelper.MeshToOBJ(_3DMMHelper.BMDLtoMesh(a.Source, false));
                        File.WriteAllLines(_dePath + ".obj", outText);
                    }
                    #endregion
                    else
                    {
                        throw new NotImplementedException("Error: 001");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole loop. Files already written stay on disk, and the
                // remaining chunks are skipped.
                MessageBox.Show("Oops! Something went wrong. The extraction process has ended to avoid breaking anything.\n\n" +
                    ex.Message);
            }
            // Clearing the answers makes the next run ask again.
            ConvertImages = null;
            ConvertModels = null;
            TitleExtra = "";
            IsEnabled = true;
        }

        private void ShowImageConvertDialog()
        {
            // Any answer other than Yes gives false, so the property is never null afterwards, and
            // the prompt is not repeated in this run.
            ConvertImages = MessageBox.Show("Would you like to convert these to .BMP files?",
                "Image format encountered", MessageBoxButton.YesNo) == MessageBoxResult.Yes ?
                true : false;
        }

        private void ShowModelConvertDialog()
        {
            ConvertModels = MessageBox.Show("Would you like to convert these to .OBJ files?",
                "BMDL model format encountered", MessageBoxButton.YesNo) == MessageBoxResult.Yes ?
                true : false;
        }

        private bool IsImage(string type)
        {
            // These four types are the only ones sent to the BMP conversion switch.
            return (type == "MBMP" || type == "THUM" || type == "TMAP" || type == "ZBMP");
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            ShowBrowseDialog();
        }

        internal void ShowBrowseDialog()
        {
            // Only OK updates the text box. Cancel leaves the previous text, which the caller
            // validates again.
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                txtboxSaveDirectory.Text = folderBrowser.SelectedPath;
        }
    }

    public static class ChunkExtractorCommands
    {
        public static readonly RoutedUICommand ExtractMultiple =
            new RoutedUICommand("Extract All", "ExtractAll", typeof(ChunkExtractorCommands));
        public static readonly RoutedUICommand Extract =
            new RoutedUICommand("Extract", "Extract", typeof(ChunkExtractorCommands));
    }

    /// <summary>
    /// Methods used by the extractor's data providers.
    /// GetDistinctChunkTypes returns null if no 3DMM file is loaded.
    /// </summary>
    public class ChunkExtractorMethods
    {
        /// <summary>
        /// A null file returns null, so the selector has no items and Extract All cannot run.
        /// Otherwise "[EVERYTHING]" comes first, then each type once, sorted. For example the types
        /// MBMP, BMDL, MBMP give "[EVERYTHING]", "BMDL", "MBMP".
        /// </summary>
        public string[] GetDistinctChunkTypes(_3DMMFile file)
        {
            if (file == null) return null;
            List<string> chunkTypes = new List<string> { "[EVERYTHING]" };
            chunkTypes.AddRange(file.Chunks.Select(a => new string(a.Type)).Distinct().OrderBy(a => a));
            return chunkTypes.ToArray();
        }

        /// <summary>
        /// The checks run in order: blank, then invalid characters, then existence. "Valid" means
        /// the folder still has to be created, and "ValidExists" means it is already there.
        /// </summary>
        public ValidateFilePathValues ValidateFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return ValidateFilePathValues.Empty;

            else if (path.Count(a => System.IO.Path.GetInvalidPathChars().Contains(a)) > 0)
                return ValidateFilePathValues.Invalid;

            else if (!Directory.Exists(path))
                return ValidateFilePathValues.Valid;

            return ValidateFilePathValues.ValidExists;
        }
    }
}
