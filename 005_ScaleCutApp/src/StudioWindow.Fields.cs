using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Cytaren.Core;
using Cytaren.Ops;

namespace ScaleCut.App;

// The window's state and the controls the step pages build, declared in one place.
public partial class StudioWindow
{
    // --- the project, the job and the runs ---
    Workspace ws;
    ObjectRow current;
    bool busy, restoring, selfTesting, showcase;
    CancellationTokenSource cts, extrasCts, liveCts;
    BuildResult lastResult, liveResult;
    JobSettings lastJob, liveJob;
    string lastKey, liveKey, liveObject, liveNote;
    bool liveBusy;
    int liveVersion, sceneVersion, statsVersion, ringVersion;
    string savedJob, snapshot;
    string lastCheckpointKey;
    DateTime lastCheckpointTime;
    DispatcherTimer logTimer, statsTimer, refreshTimer, autosaveTimer, staleTimer, liveTimer;

    // --- rings, drawn and traced cuts ---
    RingPlan rings;
    PlaneSpec ringsMoved;
    bool ringsShown;
    bool drawMode;
    bool traceMode, traceDrawing, traceLeftAnchor;
    SeamTrace trace;
    SeamFit traceFit;
    PlaneSpec traceEditing;
    string traceObject;
    SeamFace traceFace = SeamFace.Follow;
    Point traceLast;
    List<TriBvh> traceTrees;
    Workspace traceTreesWs;
    string traceTreesFor;
    int traceTreesVersion;
    Task<SeamPlan> seamAnalysis;

    // --- the mouse over the view ---
    MouseButton? dragButton;
    Point lastMouse, pressPoint;
    bool pressMoved;

    // --- the exploded view ---
    Model3DGroup explodedScene;
    string explodedKey;
    Vector3D explodedBase;

    // --- controls the step pages build ---
    StackPanel projectPanel, scaleResults, resultPanel, ringsPanel, gridPanel, keyAnglePanel, connectorCards,
        flatEditor, seamEditor, tracePanel;
    WrapPanel verdictPanel, scaleChips, ringChips;
    ListBox objectsList, planesList;
    ComboBox sizeUnitCombo, sizeDimCombo, standCombo, appliesCombo, handObjectCombo, cutsObjectCombo;
    TextBox sizeBox, posBox, pinSizesBox, tiltABox, tiltBBox;
    Slider posSlider, tiltASlider, tiltBSlider;
    TextBlock statsDetail, sizeHint, ringsText, lockText, connectorWhy, thinWallText, planesEmpty, traceText,
        supportsText, sliceSummary, scaleUnit, cutsObjectInfo, tiltALabel, tiltBLabel, slicerText, seamText;
    DataGrid piecesGrid, sliceGrid, overridesGrid, scaleGrid;
    Border planeEditor, pinSizesCard, snapCard, keysCard, insertsCard, dowelCard, magnetCard, fitCard, handCard;
    Button traceCutButton, traceCloseButton, traceButton, traceUndoButton, drawButton, alsoCutButton;
    RadioButton[] holdButtons, axisButtons, seamFaceButtons, traceFaceButtons;
    bool suppressPlaneEvents, suppressFace, sizeLoading, holdLoading;
    double scaleShown;

    // --- constants ---
    const double TraceSmoothMm = 2;        // a traced line is smoothed over this much
    const double TraceHandleMm = 25;       // one handle per this much of a traced line
    const double TraceReachPx = 12;        // a press this close to the line's end or a handle takes it
    const double GlueH = 0.25;             // horizontal hole clearance of the Glue fit
    const double PressH = 0.15;            // and of the Press fit
    const double HeavyFromMm = 300;        // a model this long gets screws and inserts
    const double ExplodeMost = 1.6;        // the exploded view at Apart pulls pieces this far out
    const string ViewHintText = "Left-drag rotate · Right-drag pan · Wheel zoom · Click a ring to cut it or leave it";
    const string DrawHintText = "Drag a line across the model: the cut goes through it, square to the view · Shift = any angle · Esc to stop";
    const string RingHintText = "Click a ring to cut through it or leave it whole · Left-drag rotate · Right-drag pan";
    const string TraceHintText = "Click along the model's surface to draw the cut line; come back to the start to close it · Right-click takes back · Esc to stop";
    const string TraceEditHintText = "Drag a handle to move the line · Click the line to add a handle · Right-click a handle to remove it · Esc to stop";
    const string PageUrl = "https://tools.example/scale-cut-studio/";
    const string VersionUrl = "https://tools.example/scale-cut-studio/version.json";
    const string ContactEmail = "scale-cut-studio@tools.example";
    const string OpenFilter = "Projects and models (*.3mf;*.stl;*.obj;*.glb;*.ply;*.off)|*.3mf;*.stl;*.obj;*.glb;*.ply;*.off"
        + "|Bambu Studio project (*.3mf)|*.3mf|Models (*.stl;*.obj;*.glb;*.ply;*.off)|*.stl;*.obj;*.glb;*.ply;*.off|All files (*.*)|*.*";
}
