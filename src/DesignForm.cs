/*
 * Builds the main editor window. The constructor assembles the menu, header, options bar, tool
 * rail, canvas, page strip, side panel and status bar, then wires the canvas events to the undo,
 * change, selection and status handlers. A file given on the command line is opened before the
 * window shows. Work that needs the final canvas size or the strip's state is deferred to the
 * Shown event. Menu commands are built through Mi, and each one calls a form method that acts on
 * the current page and the canvas selection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class DesignForm : Form {
    /// <summary>
    /// Replaced when a document is loaded; the canvas holds its own reference in cv.Doc, so both
    /// must be updated together, as the command-line load does.
    /// </summary>
    public Doc Doc = new Doc();
    public int PageIdx = 0;
    public bool EditingMaster = false;            // editing the pinned master page?
    /// <summary>
    /// The index is clamped to the last page, so a stale PageIdx still resolves: PageIdx 5 with 3
    /// pages gives Pages[2]. While EditingMaster is set, every command that uses CurPage acts on
    /// the master page instead.
    /// </summary>
    public Page CurPage { get { return EditingMaster ? Doc.EditMaster : Doc.Pages[Math.Min(PageIdx, Doc.Pages.Count - 1)]; } }

    DesignCanvas cv; PageStrip strip; SideScroll side; Panel bottomBar; Panel toolBar; Panel workArea;
    ToolTip tips = new ToolTip { InitialDelay = 400 };

    string filePath;                               // current .ndz, null if never saved
    string pdfSource;
    PdfOptions pdfOpts;
    bool dirty;                                    // changes made since last save?
    Label status, pageInfo;

    // undo/redo store a full document snapshot
    List<UndoState> undo = new List<UndoState>();
    List<UndoState> redo = new List<UndoState>();
    List<Obj> clipboard = new List<Obj>();

    Dictionary<Tool, IconBtn> toolBtns = new Dictionary<Tool, IconBtn>();
    IconBtn snapBtn, gridBtn, guidesBtn, lockGuidesBtn;
    ToolStripMenuItem lockGuidesMenu;
    bool updating = false;
    /// <summary>
    /// Each tick stops the timer, so it fires once per start: it then syncs frames and redraws the
    /// strip thumbnail of the current page.
    /// </summary>
    System.Windows.Forms.Timer settle = new System.Windows.Forms.Timer { Interval = 300 };   // debounce

    NumericUpDown nX, nY, nW, nH, nRot;
    List<Action> refreshers = new List<Action>();
    DateTime lastPush = DateTime.MinValue; string lastKey = "";        // coalesce duplicate undo snapshots

    Dictionary<int, FrameSnap> frameSnap = new Dictionary<int, FrameSnap>();
    Page frameSnapPage;
    bool userSpread;

    string svgSource;                             // source SVG, null if the open file is not an SVG
    string sideKey = "";
    List<Obj> sideSel = new List<Obj>();          // the objects the panel rows were built for
    static string[] fontNames;
    static readonly string[][] TrLangs;
    bool translating;
    public DesignForm(string[] args) {
        // KeyPreview lets the form see key events before the focused child control, so the
        // shortcut handlers work wherever focus is.
        Text = "ObnoVik"; Width = 1440; Height = 900; MinimumSize = new Size(1100, 680);
        BackColor = Th.Bg1; ForeColor = Th.Text; Font = Th.F9; Icon = Res.AppIcon;
        KeyPreview = true; StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true; AllowDrop = true;

        // ---- menu (File / Modifica / Oggetto / Pagina / Visualizza) ----
        var menu = BuildMenu();

        // ---- header bar: logo + menu ----
        var header = BuildHeader(menu);

        var optionsBar = BuildOptionsBar();
        // A one-pixel line that separates the options bar from the work area below it.
        var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Th.Line };

        // ---- left tool rail ----
        toolBar = BuildToolBar();

        // ---- canvas, bottom page strip, bottom info bar ----
        cv = new DesignCanvas { Dock = DockStyle.Fill, Doc = Doc,
            GuidesLocked = Cfg.GetInt("guidesLocked", 0) == 1 };
        strip = new PageStrip { F = this, Dock = DockStyle.Bottom, Height = 118 };
        side = new SideScroll { Dock = DockStyle.Right, Width = 340 };
        cv.KeepPanel = side;
        // Skipped while updating is set, so moving an object does not trigger a properties refresh
        // in the middle of another update.
        cv.EditMoved = () => { if (!updating) RefreshProps(); };
        bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 24, BackColor = Th.Bg2 };
        // The status text is docked left and the page info right, inside the bottom bar.
        status = new Label { Dock = DockStyle.Left, Width = 520, ForeColor = Th.Dim, Font = Th.F8,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
        pageInfo = new Label { Dock = DockStyle.Right, Width = 420, ForeColor = Th.Dim, Font = Th.F8,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0) };
        bottomBar.Controls.Add(pageInfo); bottomBar.Controls.Add(status);

        workArea = new Panel { Dock = DockStyle.Fill, BackColor = Th.Bg0 };
        // The canvas is brought to the front so it fills only the space left between the tool rail
        // on the left and the side panel on the right.
        workArea.Controls.Add(cv); workArea.Controls.Add(toolBar); workArea.Controls.Add(side);
        cv.BringToFront();
        Controls.Add(workArea);
        // WinForms docks controls from the back of the z-order forward. Controls added later
        // therefore take their edge first, which puts the header on top, then the options bar,
        // then the separator. Bringing workArea to the front makes it fill what is left.
        Controls.Add(strip);                                    // strip is its own full-width row
        Controls.Add(bottomBar);
        Controls.Add(sep); Controls.Add(optionsBar); Controls.Add(header);
        workArea.BringToFront();
        // On every resize the collapsed page strip is repositioned.
        Resize += (s, e) => PositionCollapsedPageStrip();
        UpdatePageStripLayout();

        // The canvas raises BeginChange before it edits, so the snapshot holds the state from
        // before the change.
        cv.BeginChange += () => PushUndo();
        cv.Changed += OnDocChanged;
        cv.SelectionChanged += OnSelectionChanged;
        // After a drawing tool finishes, the Select tool comes back, except that the Node tool
        // stays active for further node edits.
        cv.ToolDone += () => { SetTool(cv.Tool == Tool.Node ? Tool.Node : Tool.Select); };
        cv.ImageRequest += (r) => PlaceImageDialog(r);
        cv.Status += (s) => { status.Text = s; };
        settle.Tick += (s, e) => { settle.Stop(); SyncFrames(); strip.Invalidate(CurPage); };

        // keyboard
        KeyDown += OnFormKeyDown;
        KeyUp += OnFormKeyUp;
        // If the form loses focus while space is held, KeyUp never reaches it, so space-panning is
        // switched off here to keep it from sticking.
        Deactivate += (s, e) => cv.SetSpacePan(false);
        // Closing is cancelled when ConfirmDiscard returns false.
        FormClosing += (s, e) => { if (!ConfirmDiscard()) e.Cancel = true; };
        DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        // Each dropped file is imported in turn; drops that carry no file list are ignored.
        DragDrop += (s, e) => { var files = e.Data.GetData(DataFormats.FileDrop) as string[]; if (files != null) foreach (var f in files) ImportFile(f); };

        // command-line file
        if (args.Length > 0 && File.Exists(args[0])) {
            // Any open error is shown in a message box, and the window still opens, with the empty
            // document.
            try {
                // Only .ndz files set filePath, so SVG, IDML and imported files have no save
                // target until one is chosen.
                if (args[0].EndsWith(".ndz", StringComparison.OrdinalIgnoreCase)) { Doc = Doc.Load(args[0]); cv.Doc = Doc; filePath = args[0]; }
                else if (IsSvgPath(args[0])) OpenSvgDocument(args[0]);
                else if (args[0].EndsWith(".idml", StringComparison.OrdinalIgnoreCase)) OpenIdmlDocument(args[0]);
                else ImportFile(args[0]);
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        // These steps wait for Shown: FitPage needs the canvas's final size, and Spread is read
        // from the strip once it exists on screen.
        Shown += (s, e) => {
            cv.Spread = strip.Spread;
            cv.PageSwitch += (i) => SelectPage(i);
            cv.PageContentMoved += () => strip.ClearAll();
            cv.FitPage();
            BuildProps();
        };
        // Font names are gathered on a thread-pool task, so startup is not blocked by the
        // enumeration.
        Task.Run(() => FontNames());
        UpdateTitle();
        BuildProps();
    }

    private MenuStrip BuildMenu() {
        // Dock is None and the size is fixed because BuildHeader places the menu by hand beside
        // the logo.
        var m = new MenuStrip { Dock = DockStyle.None, Top = 0, Height = 48, Renderer = new DarkRenderer(), BackColor = Th.Bg2,
            ForeColor = Th.Text, Font = Th.F9, AutoSize = false, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(0) };

        var file = new ToolStripMenuItem("File");
        file.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Nuovo", () => NewDoc(), Keys.Control | Keys.N),
            Mi("Apri...", () => OpenDoc(), Keys.Control | Keys.O),
            Mi("Salva", () => Save(false), Keys.Control | Keys.S),
            Mi("Salva con nome...", () => Save(true), Keys.Control | Keys.Shift | Keys.S),
            new ToolStripSeparator(),
            Mi("Importa SVG, AI, PDF o immagine...", () => ImportDialog(), Keys.Control | Keys.I),
            Mi("Importa PDF come oggetti modificabili...", () => ImportPdfEditableDialog()),
            Mi("Importa pagine da un PDF come immagini...", () => ImportPdfPages()),
            new ToolStripSeparator(),
            Mi("Esporta PDF (tutte le pagine)...", () => ExportPdf(), Keys.Control | Keys.E),
            Mi("Esporta PNG...", () => ExportPng()),
            Mi("Esporta SVG (pagina corrente, o animato se a fotogrammi)...", () => ExportSvg()),
            new ToolStripSeparator(),
            Mi("Editor di font (apri, modifica, salva TTF/OTF/WOFF)...", () => {
                // The font editor opens modeless, with this form as its owner.
                var fe = new FontEditorForm(null); fe.Show(this); }),
            new ToolStripSeparator(),
            Mi("Esci", () => Close())
        });
        var edit = new ToolStripMenuItem("Modifica");
        edit.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Annulla", () => Undo(), Keys.Control | Keys.Z),
            Mi("Ripristina", () => Redo(), Keys.Control | Keys.Y),
            new ToolStripSeparator(),
            Mi("Taglia", () => { CopySel(); DeleteSel(); }, Keys.Control | Keys.X),
            Mi("Copia", () => CopySel(), Keys.Control | Keys.C),
            Mi("Incolla", () => Paste(), Keys.Control | Keys.V),
            Mi("Duplica", () => DuplicateSel(), Keys.Control | Keys.D),
            Mi("Elimina", () => DeleteSel()),
            new ToolStripSeparator(),
            Mi("Seleziona tutto", () => cv.SetSel(CurPage.Items.Where(o => !o.Locked && !o.Hidden)), Keys.Control | Keys.A),
            new ToolStripSeparator(),
            BuildTranslateMenu()
        });
        var obj = new ToolStripMenuItem("Oggetto");
        obj.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Inserisci tabella...", () => InsertTable()),
            new ToolStripSeparator(),
            Mi("Raggruppa", () => GroupSel(), Keys.Control | Keys.G),
            Mi("Separa gruppo", () => UngroupSel(), Keys.Control | Keys.Shift | Keys.G),
            new ToolStripSeparator(),
            Mi("Porta in primo piano", () => Edit(() => Ops.ToFront(CurPage, cv.Sel)), Keys.Control | Keys.Shift | Keys.Up),
            Mi("Porta avanti", () => Edit(() => Ops.Forward(CurPage, cv.Sel)), Keys.Control | Keys.Up),
            Mi("Porta indietro", () => Edit(() => Ops.Backward(CurPage, cv.Sel)), Keys.Control | Keys.Down),
            Mi("Porta sullo sfondo", () => Edit(() => Ops.ToBack(CurPage, cv.Sel)), Keys.Control | Keys.Shift | Keys.Down),
            new ToolStripSeparator(),
            Mi("Specchia in orizzontale", () => Edit(() => Ops.Flip(cv.Sel, true))),
            Mi("Specchia in verticale", () => Edit(() => Ops.Flip(cv.Sel, false))),
            Mi("Converti in tracciato", () => Edit(() => Ops.ToPaths(cv.Sel))),
            Mi("Unisci le forme", () => PathOp(0)),
            Mi("Sottrai (sopra da sotto)", () => PathOp(1)),
            Mi("Interseca", () => PathOp(2)),
            Mi("Dividi in pezzi", () => PathOp(3)),
            Mi("Scomponi tracciato composto", () => BreakApart()),
            Mi("Converti il testo in curve", () => TextToCurves()),
            Mi("Blocca / sblocca", () => ToggleLock())
        });
        var page = new ToolStripMenuItem("Pagina");
        page.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Aggiungi pagina", () => AddPage()),
            Mi("Duplica pagina", () => DuplicatePage()),
            Mi("Elimina pagina", () => DeletePage()),
            new ToolStripSeparator(),
            Mi("Sposta indietro", () => { if (PageIdx > 0) { PushUndoFull(); MovePage(PageIdx, PageIdx - 1); }}),
            Mi("Sposta avanti", () => { if (PageIdx < Doc.Pages.Count - 1) { PushUndoFull(); MovePage(PageIdx, PageIdx + 1); }}),
            new ToolStripSeparator(),
            Mi("Animazione: le pagine sono fotogrammi (SVG animato)", () => ToggleAnim()),
            Mi("Anteprima animazione...", () => PreviewAnim()),
            new ToolStripSeparator(),
            Mi("Modifica la pagina master (elementi su tutte le pagine)", () => ToggleMaster()),
            Mi("Applica margini e colonne a tutte le pagine", () => ApplyMarginsAll())
        });
        // The initial check state reads the same guidesLocked setting the canvas uses, so both
        // start in agreement.
        lockGuidesMenu = new ToolStripMenuItem("Guide bloccate") {
            Checked = Cfg.GetInt("guidesLocked", 0) == 1 };
        lockGuidesMenu.Click += (s, e) => SetGuidesLocked(!lockGuidesMenu.Checked);
        var view = new ToolStripMenuItem("Visualizza");
        view.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Adatta la pagina", () => cv.FitPage(), Keys.Control | Keys.D0),
            Mi("Zoom 100%", () => { cv.Zoom = 1.0; cv.RefreshViewport(); }, Keys.Control | Keys.D1),
            Mi("Ingrandisci", () => cv.ZoomAt(1.3, new Point(cv.Width/2, cv.Height/2)), Keys.Control | Keys.Oemplus),
            Mi("Riduci", () => cv.ZoomAt(1/1.3, new Point(cv.Width/2, cv.Height/2)), Keys.Control | Keys.OemMinus),
            new ToolStripSeparator(),
            lockGuidesMenu,
            Mi("Cancella le guide della pagina", () => Edit(() => CurPage.Guides.Clear()))
        });
        m.Items.AddRange(new ToolStripItem[] { file, edit, obj, page, view });
        // Registering the strip as the form's MainMenuStrip lets the form route the menu shortcut
        // keys.
        MainMenuStrip = m;
        return m;
    }

    /// <summary>
    /// Wraps an action as a menu item; Keys.None leaves the item without a shortcut.
    /// </summary>
    ToolStripMenuItem Mi(string t, Action a, Keys k = Keys.None) {
        var it = new ToolStripMenuItem(t); it.Click += (s, e) => a();
        if (k != Keys.None) it.ShortcutKeys = k;
        return it;
    }

    private Panel BuildHeader(MenuStrip menu) {
        // header bar: logo (accent square + wordmark) + the menu
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Th.Bg2 };
        Bitmap logo = null;
        try {
            // The logo comes from an embedded resource. A missing stream leaves logo null, and any
            // load error is swallowed, so the header falls back to the text label.
            using (var ls = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo_scritta.png"))
            using (var li = ls == null ? null : Image.FromStream(ls)) logo = li == null ? null : new Bitmap(li);
        } catch { }
        int lx = 10;
        if (logo != null) {
            // The logo is scaled to 38 px high while keeping its aspect ratio: a 400×100 image
            // becomes 152 px wide, and lx then advances by 166.
            int lh = 38, lw = (int)(logo.Width * (double)lh / logo.Height);
            header.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Left = lx, Top = 5, Width = lw, Height = lh, BackColor = Color.Transparent });
            lx += lw + 14;
        } else {
            header.Controls.Add(new Label { Text = "ObnoVik", Left = lx, Top = 8, Width = 200, Height = 30,
                Font = Th.F16B, ForeColor = Th.Accent }); lx += 210;
        }
        int menuW = 0;
        // The menu width is the sum of each item's preferred width plus its 8 px right margin; 4
        // px more are added at the end.
        foreach (ToolStripItem it in menu.Items) { it.Margin = new Padding(0, 0, 8, 0); it.Padding = new Padding(12, 7, 12, 7); it.AutoSize = true; menuW += it.GetPreferredSize(Size.Empty).Width + 8; }
        menu.Left = lx; menu.Width = menuW + 4;
        header.Controls.Add(menu);
        return header;
    }

    private Panel BuildToolBar() {
        var p = new Panel { Dock = DockStyle.Left, Width = 52, BackColor = Th.Bg2 };
        int y = 8;
        // The closure captures y, so each button lands 36 px below the previous one, and the extra
        // y += 6 steps open gaps between the tool groups.
        Action<Tool, string, string> add = (t, res, tip) => {
            var b = new IconBtn { Sq = 32, X = 10, Y = y, Img = TInk(Res.Tool(res)), ToolTip = tip };
            b.Click += (s, e) => SetTool(t);
            // toolBtns maps each tool to its button, which lets SetTool find the button to
            // highlight.
            p.Controls.Add(b); toolBtns[t] = b; y += 36;
        };
        add(Tool.Select, "t_select", "Selezione (V)");
        add(Tool.Node, "t_node", "Modifica nodi (A): doppio clic su un nodo = angolo/curva, doppio clic sul tracciato = aggiunge un nodo, Canc = elimina");
        y += 6;
        add(Tool.Rect, "t_rect", "Rettangolo (M)"); add(Tool.Ellipse, "t_ellipse", "Ellisse (L)"); add(Tool.Polygon, "t_polygon", "Poligono / stella"); add(Tool.Line, "t_line", "Linea (\\)");
        add(Tool.Pen, "t_pen", "Penna (P): clic = punto, trascina = curva, Invio = fine, clic sul primo punto = chiude");
        y += 6;
        add(Tool.Text, "t_text", "Testo (T)"); add(Tool.Image, "t_image", "Immagine (I)");
        y += 6;
        add(Tool.Hand, "t_hand", "Sposta la vista (H, o barra spaziatrice)"); add(Tool.Zoom, "t_zoom", "Zoom (Z)");
        // SetTool runs only after every button is registered, so the initial highlight can reach
        // the Select button.
        SetTool(Tool.Select);
        return p;
    }
}
