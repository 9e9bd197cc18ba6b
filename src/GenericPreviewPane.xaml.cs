/*
 * A single shared preview control shows the chunk assigned through SetDataContext inside a
 * floating tool window, and closes that window when the chunk cannot be shown. Each DataContext
 * change clears the pane and picks a view by chunk type: BMDL models go into a 3D scene, and MBMP,
 * THUM, ZBMP and TMAP chunks become a downscaled image. The 3D path needs the static EditorPane
 * for its animation, costume, material and mesh tables. The window's position is kept across close
 * and reopen. Dragging the thumb rotates the model and raises or lowers the camera, and the mouse
 * wheel zooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;

namespace Library3DMM
{
    /// <summary>
    /// Interaktionslogik für GenericPreviewPane.xaml
    /// </summary>
    public partial class GenericPreviewPane : UserControl
    {
        /// <summary>
        /// While this is null, a DataContext change only clears the pane and returns without
        /// showing or closing the window.
        /// </summary>
        public static TMPLEditorPane EditorPane { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericPreviewPane"/> class.
        /// </summary>
        private GenericPreviewPane()
        {
            InitializeComponent();
            DataContext = null;
            // The handler is attached after DataContext is set to null, so construction renders
            // nothing.
            DataContextChanged += new DependencyPropertyChangedEventHandler(GenericPreviewPane_DataContextChanged);
        }

        /// <summary>
        /// Holds the only instance of this class. (Singleton Pattern)
        /// </summary>
        private static GenericPreviewPane _instance = new GenericPreviewPane();

        /// <summary>
        /// Sets the datacontext to the current <see cref="GenericPreviewPane"/> instance.
        /// </summary>
        /// <param name="dataContext">The datacontext.</param>
        public static void SetDataContext(object dataContext)
        {
            // Assigning the object that is already the DataContext raises no DataContextChanged,
            // so the pane is not rebuilt.
            _instance.DataContext = dataContext;
        }

        /// <summary>
        /// Holds the window's top-left corner; stays null until the first window is created.
        /// </summary>
        private static Point? _position = null;

        /// <summary>
        /// Shows the <see cref="GenericPreviewPane"/> in a <see cref="Window"/>.
        /// </summary>
        /// <param name="title">The <see cref="Window"/> title.</param>
        public static void Show(string title = "")
        {
            // A null Parent means the pane is not hosted, so a new window is built; otherwise only
            // the title of the open window changes.
            if (_instance.Parent == null)
            {
                // create a new window
                var win = new Window()
                {
                    WindowStyle = WindowStyle.ToolWindow,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    MinHeight = 300,
                    MinWidth = 300,
                    MaxHeight = 480,
                    MaxWidth = 640,
                    WindowStartupLocation = _position == null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.Manual,
                    Owner = Application.Current.MainWindow
                };
                // The values stored here are read before the window is shown, and closing the
                // window overwrites them.
                if (_position == null)
                    _position = new Point(win.Left, win.Top);
                else
                {
                    win.Left = _position.Value.X;
                    win.Top = _position.Value.Y;
                }

                // assign the preview to it and show the window
                win.Content = _instance;
                win.Show();

                // Saving the position and detaching the pane on Closing lets the next Show build a
                // fresh window and put the pane in it.
                win.Closing += (s, e) =>
                {
                    CleanupWindow(win);
                };
            }
            (_instance.Parent as Window).Title = title;
        }

        /// <summary>
        /// zoom is kept in 20..2000 by the mouse wheel, and height in 0..1000 as thousandths of the
        /// model's height. Both are static, so they carry over between models and windows.
        /// </summary>
        static double zoom = 1000;
        static double height = 500;

        private static void CleanupWindow(Window win)
        {
            _position = new Point(win.Left, win.Top);
            // A WPF element can have only one logical parent, so the pane must leave this window
            // before another window can host it.
            win.Content = null;
        }

        /// <summary>
        /// Closes the <see cref="Window"/> and removes the <see cref="GenericPreviewPane"/> from it.
        /// </summary>
        public static void Close()
        {
            if (_instance.Parent != null)
            {
                var win = (_instance.Parent as Window);
                _position = new Point(win.Left, win.Top);
                win.Content = null;
                win.Close();
            }
        }


        private void GenericPreviewPane_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Every change starts from an empty pane, with no model view and no image.
                BMDLPreview.Visibility = Visibility.Collapsed;
                MainGrid.Children.Clear();

                if (EditorPane == null) return;
                _3DMMChunk node = DataContext as _3DMMChunk;
                // A value that is not a chunk hides the pane but leaves the window open.
                if (node == null) { this.Visibility = Visibility.Collapsed; return; }
                this.Visibility = Visibility.Visible;
                _3DMMChunk main = _3DMMHelper.GetMainContainer(node);

                TMPLEditorPane.SelectedMesh = null;
                EditorPane.RenderFrame(-1);

                if (node.TypeAsString == "BMDL")
                {
                    TMPLEditorPane.SelectedMesh = node.ID;
                    EditorPane.RenderFrame(-1);

                    // First() throws if the main container holds no matching reference, and the
                    // outer catch then closes the window.
                    _3DMMFake fake = main.References.Where(a => a.ID == node.ID && a.TypeAsString == node.TypeAsString).First();
                    BMDLReaderWriter.BMDL bmdl = EditorPane.BMDLs[(ushort)fake.RefID];

                    ModelGroup.Children.Clear();

                    ushort bodyPart = 0;
                    int bodyPartIndex = 0;
                    uint cmtl = 0;

                    try
                    {
                        // Forces the fallback in the catch below unless exactly one chunk
                        // references this model.
                        if (node.ReferencedByCount != 1) throw new NullReferenceException();
                        // Returns the slot index of the first frame slot in any animation whose
                        // model reference equals this model's RefID, or -1 if there is none.
                        int connectedMDIdx = new Func<int>(() =>
                        {
                            foreach (var Anim in EditorPane.GGCLs)
                                foreach (var Frame in Anim.Frames)
                                    for (int i = 0; i < Frame.BMDLRefIDs.Count; ++i)
                                        if (Frame.BMDLRefIDs[i] == fake.RefID)
                                            return i;
                            return -1;
                        })();
                        if (connectedMDIdx == -1) throw new NullReferenceException();
                        var frame = EditorPane.GGCLs[0].Frames[0];
                        bodyPart = EditorPane.GLBS.BodyPartEntries[connectedMDIdx];
                        // Counts the earlier slots that share this body part, giving this model's
                        // position within its part. For example, entries [0,1,1,2] with
                        // connectedMDIdx = 2 give bodyPart 1 and bodyPartIndex 1.
                        for (int i = 0; i < connectedMDIdx; ++i) if (EditorPane.GLBS.BodyPartEntries[i] == bodyPart) ++bodyPartIndex;
                        // The costume material is the first CMTL reference in that body part's
                        // costume section.
                        cmtl = EditorPane.GGCM.CostumeSections[bodyPart].CMTLRefIDs[0];
                    }
                    catch
                    {
                        // Fallback: reads the body part from bytes 4 to 7 of a referencing CMTL
                        // chunk and cuts it to 16 bits. When several CMTL chunks reference the
                        // model, the last one wins.
                        foreach (_3DMMChunk parent in node.ReferencedBy)
                        {
                            if (parent.TypeAsString != "CMTL") continue;
                            bodyPart = (ushort)BitConverter.ToUInt32(parent.Source.ToArray(), 4);
                            cmtl = main.References.Where(a => a.ID == parent.ID && a.TypeAsString == parent.TypeAsString).First().RefID;
                        }
                    }

                    // Meshes are cached by chunk ID, so conversion and the TXXF transform happen
                    // only on the first preview of a model.
                    if (!EditorPane.MESH.ContainsKey(node.ID))
                    {
                        EditorPane.MESH.Add(node.ID, _3DMMHelper.BMDLtoMesh(node.Source, true));
                        if (EditorPane.CMTLs[cmtl][bodyPartIndex].ContainsKey("TXXF"))
                        {
                            Dictionary<string, UInt32> TXXF = (EditorPane.CMTLs[cmtl][bodyPartIndex]["TXXF"] as Dictionary<string, UInt32>);
                            EditorPane.MESH[node.ID] = _3DMMHelper.TXXFMesh(EditorPane.MESH[node.ID], TXXF);
                        }
                    }

                    GeometryModel3D model;
                    // The material is looked up on every preview. It is null if the "MAT" entry is
                    // not a DiffuseMaterial.
                    model = new GeometryModel3D() { Geometry = EditorPane.MESH[node.ID], Material = EditorPane.CMTLs[cmtl][bodyPartIndex]["MAT"] as DiffuseMaterial };

                    ModelGroup.Children.Add(model);

                    BMDLPreview.Visibility = Visibility.Visible;
                    RefreshCamera();
                    Show(_instance.DataContext.ToString());
                    return;
                }
                else if (node.TypeAsString == "MBMP" || node.TypeAsString == "THUM")
                {
                    // DownOnly shrinks images that are larger than the space but never enlarges
                    // small ones.
                    MainGrid.Children.Add(new Image()
                    {
                        Source = _3DMMHelper.MBMPtoImage(node.Source, false, _3DMMHelper.FindPaletteForChunk(node)),
                        StretchDirection = StretchDirection.DownOnly
                    });
                    Show(_instance.DataContext.ToString());
                    return;
                }
                else if (node.TypeAsString == "ZBMP")
                {
                    MainGrid.Children.Add(new Image()
                    {
                        Source = _3DMMHelper.ZBMPtoImage(node.Source, 0),
                        StretchDirection = StretchDirection.DownOnly
                    });
                    Show(_instance.DataContext.ToString());
                    return;
                }
                else if (node.TypeAsString == "TMAP")
                {
                    MainGrid.Children.Add(new Image()
                    {
                        Source = _3DMMHelper.TMAPtoImage(node.Source, false),
                        StretchDirection = StretchDirection.DownOnly
                    });
                    Show(_instance.DataContext.ToString());
                    return;
                }
            }
            catch
            {
            }
            // Reached for any other chunk type and for any exception swallowed above.
            Close();
        }

        void RefreshCamera()
        {
            // For example, height 500 and a model 2 units tall give y = 1, so at zoom 1000 the
            // camera sits at (-10, 7.6, 10). At zoom 2000 the x, z and 6.6 offsets double.
            var y = ((height / 1000.0) * ModelGroup.Bounds.SizeY);
            Camera.Position = new Point3D(-10 * (zoom / 1000), (6.6 * (zoom / 1000)) + y, 10 * (zoom / 1000));
        }

        private static double lastHorizontalChange;
        private static double lastVerticalChange;
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Mouse.SetCursor(Cursors.ScrollAll);
            // The drag values are treated as running totals. A value within 5 of zero marks a new
            // drag, so the baseline is reset and the step is 0. Example: the last value is 120 and
            // a new drag reports 3, so the change is 0. A later 10 adds 0.6 × 7 = 4.2 to the
            // angle.
            if (Math.Abs(e.HorizontalChange) <= 5) lastHorizontalChange = e.HorizontalChange;
            var change = e.HorizontalChange - lastHorizontalChange;
            rotate.Angle += (0.6) * change;
            lastHorizontalChange = e.HorizontalChange;

            if (Math.Abs(e.VerticalChange) <= 5) lastVerticalChange = e.VerticalChange;
            change = e.VerticalChange - lastVerticalChange;
            // The vertical step grows with zoom: at zoom 1000, a 10-pixel move adds 20.
            height += (4.0) * change * (zoom / 2000);
            if (height < 0) height = 0;
            if (height > 1000) height = 1000;
            RefreshCamera();
            lastVerticalChange = e.VerticalChange;
        }

        private void Thumb_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling forward (positive Delta) lowers zoom and moves the camera closer. A
            // standard notch of 120 changes zoom by 60.
            zoom -= e.Delta * 0.5;
            if (zoom < 20) zoom = 20;
            if (zoom > 2000) zoom = 2000;
            RefreshCamera();
        }
    }
}
