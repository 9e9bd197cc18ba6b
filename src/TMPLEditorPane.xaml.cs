  /*
   * Previews an actor chunk as an animated 3D model with selectable actions and costumes. When the
   * DataContext changes, all cached state is cleared and the chunk's references are walked into
   * skeleton chunks (GLPI, GLBS, GGCM), BMDL geometry, CMTL material arrays and per-action
   * GGCL/GLXF pairs, and then the first action is selected. A shared once-per-rendering-time event
   * drives Update, which advances a fractional frame counter and calls RenderFrame. RenderFrame
   * rebuilds ModelGroup from the selected action's frame, choosing each body part's mesh and
   * material through the current costume, and then repositions the camera. The render flag,
   * selected mesh, last rendered frame and camera zoom and height are static, so all instances
   * share them.
   */
  using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Library3DMM
{
    public partial class TMPLEditorPane : UserControl
    {

        /// <summary>
        /// Static, so it applies to every pane: RenderFrame hides the preview and draws nothing
        /// while it is false, sets it false after any outer rendering failure, and ShowHide_Click
        /// toggles it.
        /// </summary>
        public static bool ShowActorRender = true;
        /// <summary>
        /// BMDL chunk ID whose fragment gets SelectMaterial layered over its own material; null
        /// means no part is highlighted.
        /// </summary>
        public static uint? SelectedMesh = null;

        /// <summary>
        /// Holds action names in reference order; GGCLs and GLXFs are appended in the same step, so
        /// a ComboBox index selects the matching GGCL/GLXF pair.
        /// </summary>
        public static readonly DependencyProperty ActionsListProperty =
            DependencyProperty.Register("ActionsList", typeof(ObservableCollection<string>), typeof(TMPLEditorPane));

        public ObservableCollection<string> ActionsList
        {
            get { return (ObservableCollection<string>)GetValue(ActionsListProperty); }
            set { SetValue(ActionsListProperty, value); }
        }

        /// <summary>
        /// Alpha 128 makes this a half-transparent blue tint, drawn on top of the part's material
        /// in a MaterialGroup.
        /// </summary>
        private static readonly DiffuseMaterial SelectMaterial = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(128, 0, 128, 255)));

        #region Properties
        /// <summary>
        /// Last frame number RenderFrame accepted, stored before wrapping; -1 means none, so the
        /// next RenderFrame with a real frame is never skipped by the same-frame check.
        /// </summary>
        private static int lastUpdateFrame { get; set; } //For animation

        /// <summary>
        /// Second file searched for a thumbnail chunk with the same ID as the current chunk; when
        /// null, no thumbnail is loaded.
        /// </summary>
        public _3DMMFile ThFile { get; set; }
        /// <summary>
        /// Fractional playback position; only its floor is passed to RenderFrame.
        /// </summary>
        public double CurrentFrame { get; set; }
        /// <summary>
        /// Frame count of the selected action's GGCL, set in RenderFrame; it stays 0 until the
        /// first frame is drawn.
        /// </summary>
        public uint MaxFrame { get; set; }

        //Mesh
        public Dictionary<ushort, _3DMMChunk> BMDLs { get; set; }

        /// <summary>
        /// Mesh cache keyed by BMDL chunk ID, filled lazily in RenderFrame; any TXXF is applied
        /// only when the mesh is first built.
        /// </summary>
        public Dictionary<uint, MeshGeometry3D> MESH { get; set; }

        //Materials
        public Dictionary<uint, Dictionary<string, object>[]> CMTLs { get; set; }


        //Costumes
        public Dictionary<ushort, int> Costume { get; set; }

        //Animations
        public IList<GLXF> GLXFs { get; set; }
        /// <summary>
        /// One entry per action, at the same index as the action's name in ActionsList.
        /// </summary>
        public IList<GGCL> GGCLs { get; set; }


        //Skeleton-related Chunks
        public GLPI GLPI { get; set; }
        /// <summary>
        /// Indexed by body set; each section lists the CMTL RefIDs that a body set can switch
        /// between as costumes.
        /// </summary>
        public GGCM GGCM { get; set; }
        /// <summary>
        /// BodyPartEntries gives the body set for each body-part index n used in RenderFrame.
        /// </summary>
        public GLBS GLBS { get; set; }

        #endregion

        /// <summary>
        /// Wraps CompositionTarget.Rendering so that it is hooked only while subscribers exist, and
        /// is raised at most once per distinct RenderingTime.
        /// </summary>
        public static class CompositionTargetEx
        {
            /// <summary>
            /// Rendering time of the last frame raised to subscribers.
            /// </summary>
            private static TimeSpan _last = TimeSpan.Zero;


            static event EventHandler<RenderingEventArgs> _FrameUpdating;

            public static event EventHandler<RenderingEventArgs> FrameUpdating
            {
                // The first subscriber attaches the underlying Rendering handler.
                add
                {
                    if (_FrameUpdating == null)
                        CompositionTarget.Rendering += CompositionTarget_Rendering;

                    _FrameUpdating += value;
                }

                // When the last subscriber leaves, the Rendering handler is detached so no work
                // runs per frame.
                remove
                {
                    _FrameUpdating -= value;

                    if (_FrameUpdating == null)
                        CompositionTarget.Rendering -= CompositionTarget_Rendering;
                }
            }

            /// <summary>
            /// WPF passes RenderingEventArgs for Rendering, so the cast gives access to
            /// RenderingTime.
            /// </summary>
            private static void CompositionTarget_Rendering(object sender, EventArgs e)
            {
                RenderingEventArgs args = (RenderingEventArgs)e;

                // It's possible for Rendering to call back twice in the same frame 
                // so only raise if time has increased. 
                if (args.RenderingTime == _last)
                    return;

                _last = args.RenderingTime;
                _FrameUpdating(sender, args);
            }
        }

        #region Constructor/Events
        /// <summary>
        /// The collections are created before the handlers are attached, because those handlers
        /// clear and fill them.
        /// </summary>
        public TMPLEditorPane()
        {
            InitializeComponent();
            ActionsList = new ObservableCollection<string>();

            BMDLs = new Dictionary<ushort, _3DMMChunk>();
            MESH = new Dictionary<uint, MeshGeometry3D>();
            CMTLs = new Dictionary<uint, Dictionary<string, object>[]>();

            GLXFs = new List<GLXF>();
            GGCLs = new List<GGCL>();

            Costume = new Dictionary<ushort, int>();

            // Reset to -1 so the first RenderFrame after construction is not skipped.
            TMPLEditorPane.lastUpdateFrame = -1;

            //Bind the Update function to the CompositionTarget rendering event
            TMPLEditorPane.CompositionTargetEx.FrameUpdating += new EventHandler<RenderingEventArgs>(Update);

            this.DataContextChanged += new DependencyPropertyChangedEventHandler(TMPLEditorPane_DataContextChanged);
            this.ActionsComboBox.SelectionChanged += new SelectionChangedEventHandler(ActionsComboBox_SelectionChanged);
        }
        /// <summary>
        /// A new action restarts at frame 0; lastUpdateFrame is reset first so that RenderFrame(0)
        /// is not skipped when frame 0 was the last one drawn.
        /// </summary>
        private void ActionsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.CurrentFrame = 0;
            this.MaxFrame = 0;
            lastUpdateFrame = -1;
            this.RenderFrame(0);
        }
        /// <summary>
        /// Everything is cleared before loading, because CMTLs.Add and the toolbar buttons built in
        /// RenderFrame would otherwise collide with or duplicate those of the previous actor.
        /// </summary>
        private void TMPLEditorPane_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.Thumbnail.Source = null;
            SelectedMesh = null; //Don't render any selected parts (particularly useful if the new actor doesn't have a selected one)

            this.ToolBarRight.Children.Clear();

            //Clear everything - 3D objects, animation, skeleton, etc
            this.ActionsList.Clear();
            this.BMDLs.Clear();
            this.MESH.Clear();
            this.CMTLs.Clear();
            this.GLXFs.Clear();
            this.GGCLs.Clear();
            this.GLPI = null;
            this.GGCM = null;
            this.GLBS = null;

            this.Costume.Clear();

            // A DataContext that is not a chunk hides the preview and leaves every collection
            // empty.
            _3DMMChunk CurrentChunk = this.DataContext as _3DMMChunk;
            if (CurrentChunk == null)
            {
                this.ActorPreview.Visibility = Visibility.Collapsed;
                return;
            }

            // The chunk's index in its file is passed to each UnfakeSkip call when resolving its
            // references.
            int PositionInFile = CurrentChunk.File.Chunks.IndexOf(CurrentChunk);

            //Load all data
            foreach (_3DMMFake r in CurrentChunk.References)
            {
                //Set skeleton chunks
                if (r.TypeAsString == "GLPI")
                {
                    // If several references of a skeleton type exist, the last one wins.
                    this.GLPI = (GLPI)_3DMMHelper.UnfakeSkip(r, PositionInFile);
                    continue;
                }
                else if (r.TypeAsString == "GLBS")
                {
                    this.GLBS = (GLBS)_3DMMHelper.UnfakeSkip(r, PositionInFile);
                    continue;
                }
                else if (r.TypeAsString == "GGCM")
                {
                    this.GGCM = (GGCM)_3DMMHelper.UnfakeSkip(r, PositionInFile);
                    continue;
                }

                //Add actual geometry
                else if (r.TypeAsString == "BMDL")
                {
                    // The entry is set rather than added, because a CMTL listed earlier may
                    // already have added this BMDL. The CMTL branch below checks ContainsKey.
                    this.BMDLs[(ushort)r.RefID] = _3DMMHelper.UnfakeSkip(r, PositionInFile);
                    continue;
                }
                else if (r.TypeAsString == "CMTL")
                {
                    // Each MTRL reference closes one entry holding MAT plus any BMDL or TXXF seen
                    // since the previous MTRL. For example, references BMDL, MTRL, BMDL, MTRL give
                    // two entries, indexed later by bodyPartIndex.
                    _3DMMChunk CMTLChunk = _3DMMHelper.UnfakeSkip(r, PositionInFile); //The CMTL

                    List<Dictionary<string, object>> CostumeCMTLProperties = new List<Dictionary<string, object>>(); //CMTL costume entry (has BMDL, TXXF, and material properties)
                    Dictionary<string, object> CMTLProperties = new Dictionary<string, object>();
                    foreach (_3DMMFake sub in CMTLChunk.References)
                    {
                        //Load corresponding BMDL, but only links to the BMDL
                        if (sub.TypeAsString == "BMDL")
                        {
                            // The CMTL's BMDL reference is matched by ID to the actor's own BMDL
                            // reference to get its RefID; First throws if there is no match.
                            _3DMMFake bmdlSub = CurrentChunk.References.First(a => a.TypeAsString == "BMDL" && a.ID == sub.ID);
                            _3DMMChunk UnfakedSub = _3DMMHelper.UnfakeSkip(bmdlSub, PositionInFile);
                            if (!this.BMDLs.ContainsKey((ushort)bmdlSub.RefID))
                            {
                                this.BMDLs.Add((ushort)bmdlSub.RefID, UnfakedSub);
                            }
                            CMTLProperties.Add("BMDL", bmdlSub.RefID);
                        }

                        //Get all material-specific info
                        if (sub.TypeAsString == "MTRL")
                        {
                            _3DMMChunk UnfakedSub = _3DMMHelper.UnfakeSkip(sub, PositionInFile); //MTRL

                            // Without a TMAP, the material's color is the palette average,
                            // truncated to a byte. For example, (255,0,0) and (0,0,255) average to
                            // (127,0,127); a null or empty palette gives BlueViolet.
                            Color[] palette = _3DMMHelper.MTRLtoColors(UnfakedSub.Source);
                            DiffuseMaterial Mat = new DiffuseMaterial
                                (new SolidColorBrush(palette == null || palette.Length == 0 ? Colors.BlueViolet : new Color
                                 {
                                     R = (byte)palette.Average(c => c.R),
                                     G = (byte)palette.Average(g => g.G),
                                     B = (byte)palette.Average(b => b.B),
                                    A = 255
                                 }));

                            foreach (_3DMMFake mtrlSub in UnfakedSub.References)
                            {
                                // A TMAP replaces the flat color with a tiled image brush in
                                // absolute viewport units.
                                if (mtrlSub.TypeAsString == "TMAP") //PRB/APRB materials
                                {
                                    ImageBrush brush = new ImageBrush(_3DMMHelper.TMAPtoImage(_3DMMHelper.UnfakeSkip(mtrlSub, PositionInFile).Source));
                                    brush.ViewportUnits = BrushMappingMode.Absolute;
                                    brush.TileMode = TileMode.Tile;
                                    Mat.Brush = brush;
                                }
                                else if (mtrlSub.TypeAsString == "TXXF") //Rearranges and/or scales the UVWs on a given mesh to be used by different BMDLs
                                {
                                    // The TXXF is only stored here; RenderFrame applies it to the
                                    // mesh when that mesh is first built.
                                    var txxf = _3DMMHelper.TXXF(_3DMMHelper.UnfakeSkip(mtrlSub, PositionInFile).Source);
                                    CMTLProperties.Add("TXXF", txxf);
                                }
                            }

                            CMTLProperties.Add("MAT", Mat);

                            //Add the CMTL element to the list of CMTL array all CMTL entries
                            CostumeCMTLProperties.Add(CMTLProperties);
                            // A fresh dictionary starts the next entry, so the next MTRL's keys do
                            // not collide with these.
                            CMTLProperties = new Dictionary<string, object>();
                        }
                    }
                    // Keyed by RefID cast to ushort; the array order is the order in which the
                    // MTRL references appeared.
                    this.CMTLs.Add((ushort)r.RefID, CostumeCMTLProperties.ToArray());

                    continue;
                }

                //Add actions
                else if (r.TypeAsString == "ACTN")
                {
                    // The name, GGCL and GLXF are added together so their indices stay aligned;
                    // First throws if the ACTN lacks either chunk.
                    _3DMMChunk UnfakedSub = _3DMMHelper.UnfakeSkip(r, PositionInFile); //The ACTN
                    this.ActionsList.Add(UnfakedSub.String);

                    this.GGCLs.Add((GGCL)_3DMMHelper.UnfakeSkip(UnfakedSub.References.First(g => g.TypeAsString == "GGCL"), PositionInFile));
                    this.GLXFs.Add((GLXF)_3DMMHelper.UnfakeSkip(UnfakedSub.References.First(g => g.TypeAsString == "GLXF"), PositionInFile));
                    continue;
                }
            }


            //Set the Thumbnail Image (if the ACTR has one)
            if (this.ThFile != null)
            {
                // Follows the first reference of the matching TH chunk, then that chunk's first
                // reference, to an MBMP; any failure is swallowed and leaves Thumbnail empty.
                try
                {
                    _3DMMChunk[] _ActorPreviewChunks = ThFile.Chunks.Where(a =>
                        a.ID == CurrentChunk.ID && a.TypeAsString.Contains("TH")).ToArray();
                    if (_ActorPreviewChunks.Length != 0)
                    {
                        int thChunkLocationInTH = _ActorPreviewChunks[0].File.Chunks.IndexOf(_ActorPreviewChunks[0]);
                        _3DMMChunk _ActorPreviewChunk = _3DMMHelper.UnfakeSkip(_3DMMHelper.UnfakeSkip(_ActorPreviewChunks[0].References[0], thChunkLocationInTH).References[0], thChunkLocationInTH);
                        this.Thumbnail.Source = _3DMMHelper.MBMPtoImage(_ActorPreviewChunk.Source);
                    }
                }
                catch
                {
                }
            }

            //Select first action in list
            this.ActionsComboBox.SelectedIndex = 0;
        }

        #endregion

        #region Rendering/Viewport
        /// <summary>
        /// A frame of -1 redraws lastUpdateFrame, which the costume button uses. The call returns
        /// early with no action selected, no chunk, rendering hidden, or the same frame as last
        /// time.
        /// </summary>
        internal void RenderFrame(int frame = -1)
        {
            ///Render a frame for the actor
            int actionIndex = this.ActionsComboBox.SelectedIndex;
            _3DMMChunk CurrentChunk = this.DataContext as _3DMMChunk;

            // Visibility is set before the early return, so toggling ShowActorRender shows or
            // hides the preview on the next call.
            this.ActorPreview.Visibility = ShowActorRender && CurrentChunk != null ? Visibility.Visible : Visibility.Collapsed;

            if (actionIndex == -1 || CurrentChunk == null || TMPLEditorPane.lastUpdateFrame == frame || !ShowActorRender) return;
            if (frame == -1)
                frame = lastUpdateFrame;


            ModelGroup.Children.Clear();

            try
            {
                // The unwrapped frame number is stored; Update compares CurrentFrame against it.
                lastUpdateFrame = frame;
                this.MaxFrame = this.GGCLs[actionIndex].FrameCount;
                // Wraps the frame into the action's range; with MaxFrame 10, frame 23 becomes 13
                // and then 3.
                while (frame >= this.MaxFrame)
                {
                    frame -= (int)this.MaxFrame;
                }

                int PositionInFile = CurrentChunk.File.Chunks.IndexOf(CurrentChunk);
                // n is the body-part index; the frame holds one BMDL RefID per body part.
                for (int n = 0; n < this.GGCLs[actionIndex].Frames[frame].BMDLRefIDs.Count; n++)
                {
                    try
                    {
                        // bodyPartIndex counts earlier parts in the same body set, so it selects
                        // this part's entry in the CMTL array. With entries [0,1,1,0] and n=3, set
                        // 0 has one earlier part, so the index is 1.
                        ushort bodyset = this.GLBS.BodyPartEntries[n];
                        int bodyPartIndex = 0;
                        //Test costume
                        for (int i = 0; i < n; i++)
                        {
                            if (this.GLBS.BodyPartEntries[i] == bodyset)
                            {
                                bodyPartIndex++;
                            }
                        }

                        BodySetCostumeSection section = this.GGCM.CostumeSections[bodyset];
                        // The first time a body set appears, it starts on costume 0 and gets one
                        // toolbar button; both Costume and ToolBarRight are cleared together when
                        // the actor changes.
                        if (!Costume.ContainsKey(bodyset))
                        {
                            Costume.Add(bodyset, 0);


                            //Add stuff to toolbar
                            DockPanel costumePanel = new DockPanel()
                                {
                                    LastChildFill = true
                                };
                            costumePanel.Children.Add(new Image() { Source = (this.Resources["CostumeImage"] as BitmapImage), Stretch = Stretch.None });
                            costumePanel.Children.Add(new TextBlock
                            {
                                Text = "Set: " + bodyset + "\n" +
                                      "Entries: " + section.CMTLCount
                            });

                            RepeatButton costumeButton = new RepeatButton()
                                {
                                    Content = costumePanel,
                                    Padding = new Thickness(3)
                                };

                            //If there's only one option going through the costumes doesn't make much sense; only animate buttons
                            if (section.CMTLCount > 1)
                            {
                                // RepeatButton keeps firing while held, cycling costumes;
                                // RenderFrame() redraws the current frame, and the check below
                                // wraps the index.
                                costumeButton.Click += (sender, e) =>
                                {
                                    Costume[bodyset]++;
                                    this.RenderFrame();
                                };
                            }
                            else
                            {
                                costumeButton.IsEnabled = false;
                            }

                            this.ToolBarRight.Children.Add(costumeButton);
                        }

                        //Reset costume if needed
                        if (Costume[bodyset] >= section.CMTLCount)
                        {
                            // Wraps the costume index; with CMTLCount 3, index 3 returns to 0.
                            Costume[bodyset] = 0;
                        }

                        uint CMTLRefID = section.CMTLRefIDs[Costume[bodyset]];

                        // The frame's BMDL is used if it was loaded, otherwise the BMDL listed in
                        // the CMTL entry; if neither exists, the exception is caught below and
                        // only this part is skipped.
                        _3DMMChunk bodyPart;
                        //First try to render the BMDL chunk for this section
                        if (BMDLs.ContainsKey(this.GGCLs[actionIndex].Frames[frame].BMDLRefIDs[n]))
                        {
                            bodyPart = BMDLs[this.GGCLs[actionIndex].Frames[frame].BMDLRefIDs[n]];
                        }
                        else if (CMTLs[CMTLRefID][bodyPartIndex].ContainsKey("BMDL"))
                        {
                            uint? bmdl = CMTLs[CMTLRefID][bodyPartIndex]["BMDL"] as uint?;
                            bodyPart = BMDLs[(ushort)bmdl.Value];
                        }
                        else { throw new KeyNotFoundException(); }

                        // A part past the CMTL's entries uses its first entry, on every frame, for
                        // the TXXF and material lookups below.
                        if (CMTLs[CMTLRefID].Length <= bodyPartIndex)
                            bodyPartIndex = 0;

                        // The cache key is the chunk ID, so later frames and costumes reuse this
                        // mesh with the TXXF of the entry that built it.
                        if (!this.MESH.ContainsKey(bodyPart.ID))
                        {
                            this.MESH.Add(bodyPart.ID, _3DMMHelper.BMDLtoMesh(bodyPart.Source));
                            if (CMTLs[CMTLRefID][bodyPartIndex].ContainsKey("TXXF"))
                            {
                                var txxf = CMTLs[CMTLRefID][bodyPartIndex]["TXXF"] as Dictionary<string, uint>;
                                this.MESH[bodyPart.ID] = _3DMMHelper.TXXFMesh(this.MESH[bodyPart.ID], txxf);
                            }
                        }

                        //Set up and add model
                        GeometryModel3D frag = new GeometryModel3D() { Geometry = this.MESH[bodyPart.ID] };

                        //Apply selected material override
                        if (SelectedMesh != null && SelectedMesh == bodyPart.ID)
                        {
                            MaterialGroup matGroup = new MaterialGroup();
                            // Both materials are drawn in order, so the part keeps its look with
                            // the blue tint over it.
                            matGroup.Children.Add(CMTLs[CMTLRefID][bodyPartIndex]["MAT"] as DiffuseMaterial);
                            matGroup.Children.Add(SelectMaterial);
                            frag.Material = matGroup;
                        }
                        else
                        {
                            frag.Material = CMTLs[CMTLRefID][bodyPartIndex]["MAT"] as DiffuseMaterial;
                        }

                        Transform3DGroup t3d = new Transform3DGroup();
                        // The bone transform for part n at the wrapped frame is taken from the
                        // skeleton and the selected action's GLXF and GGCL.
                        t3d.Children.Add(this.GLPI.GetTransformation(n, frame, this.GLXFs[actionIndex], this.GGCLs[actionIndex]));
                        frag.Transform = t3d;

                        // A failure anywhere in this part's block is caught, so one broken part
                        // does not stop the others from drawing.
                        this.ModelGroup.Children.Add(frag);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Rendering stays off for every pane until ShowHide_Click turns it back on, so the
                // message is not repeated each tick.
                TMPLEditorPane.ShowActorRender = false;
                MessageBox.Show("The viewer had trouble displaying the Actor/Prop. Make sure there are no problems with your file before you try to preview it.\n\n(Works properly in 3DMM? Contact me on the forums.)");
            }

            //Refresh Camera
            this.RefreshCamera();
        }

        /// <summary>
        /// Runs once per distinct rendering time. CurrentFrame is fractional, so the comparison is
        /// usually true; the real skip happens in RenderFrame when the floored frame equals the
        /// last one drawn.
        /// </summary>
        void Update(object sender, EventArgs e)
        {
            if (this.CurrentFrame != TMPLEditorPane.lastUpdateFrame)
            {
                RenderFrame((int)Math.Floor(this.CurrentFrame));
            }
            // At 0.14 per tick, each animation frame stays on screen for about 7 ticks.
            this.CurrentFrame += 0.14; //Fixed step per rendered frame; bandaid solution to simulate render rate

            // Wraps the counter while keeping the remainder; with MaxFrame 10, 10.04 becomes 0.04.
            if (this.CurrentFrame >= this.MaxFrame)
                this.CurrentFrame -= this.MaxFrame;
        }

        /// <summary>
        /// zoom is kept within 20..2000 and height within 0..1000; both are static, so all panes
        /// share one camera setting.
        /// </summary>
        private static double zoom = 1000;
        private static double height = 350;
        /// <summary>
        /// Height is taken as a fraction of the model's bounds. Height 350 and SizeY 20 give 7, and
        /// zoom 1000 puts the camera at (-10, 13.6, 10); zoom 500 halves the offsets to (-5, 10.3,
        /// 5).
        /// </summary>
        private void RefreshCamera()
        {
            double bmdlHeight = (height / 1000) * this.ModelGroup.Bounds.SizeY;
            this.Camera.Position = new Point3D(-10 * (zoom / 1000), bmdlHeight + ((6.6) * (zoom / 1000)), 10 * (zoom / 1000));
        }

        /// <summary>
        /// Only the difference from the last stored change is used. A change within 5 first resets
        /// the stored value, giving a delta of 0.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Mouse.SetCursor(Cursors.ScrollAll);
            //Dragging left and right gives weird results when the camera hits the wall, so avoid that
            if (Math.Abs(e.HorizontalChange) <= 5)
            {
                lastHorizontalChange = e.HorizontalChange;
            }
            double horizontalChange = (e.HorizontalChange - lastHorizontalChange);

            // For example, a previous change of 20 and a current one of 23 give a delta of 3,
            // which rotates by 1.8 degrees.
            this.rotate.Angle += 0.6 * horizontalChange;
            lastHorizontalChange = e.HorizontalChange;


            if (Math.Abs(e.VerticalChange) <= 5)
            {
                lastVerticalChange = e.VerticalChange;
            }
            double verticalChange = (e.VerticalChange - lastVerticalChange);
            // Vertical movement is scaled by zoom: a delta of 3 at zoom 1000 raises height by 6,
            // then the value is clamped.
            height = height + (4 * verticalChange) * (zoom / 2000);
            if (height < 0) height = 0;
            if (height > 1000) height = 1000;
            this.RefreshCamera();
            lastVerticalChange = e.VerticalChange;
        }

        private void Thumb_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One standard wheel notch (Delta 120) lowers zoom by 60, moving the camera closer;
            // the result is clamped.
            zoom -= (e.Delta) * 0.5;
            if (zoom < 20) zoom = 20;
            if (zoom > 2000) zoom = 2000;

            this.RefreshCamera();
        }

        /// <summary>
        /// Stored between DragDelta events to turn their reported changes into per-event deltas.
        /// </summary>
        private static double lastVerticalChange = 0;
        private static double lastHorizontalChange = 0;
        #endregion


        #region Buttons

        /// <summary>
        /// Setting the DataContext to null and then back raises DataContextChanged twice, clearing
        /// and then fully reloading the same chunk; assigning the same value alone would raise
        /// nothing.
        /// </summary>
        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            object dc = this.DataContext;
            this.SetValue(DataContextProperty, null);
            this.SetValue(DataContextProperty, dc);
        }

        /// <summary>
        /// Takes effect on the next RenderFrame call, which Update makes on every tick.
        /// </summary>
        private void ShowHide_Click(object sender, RoutedEventArgs e)
        {
            TMPLEditorPane.ShowActorRender = !TMPLEditorPane.ShowActorRender;
        }
        #endregion

    }
}
