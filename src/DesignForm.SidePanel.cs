/*
 * Builds the side panel of property editors for the canvas selection. BuildProps clears the panel
 * and its refresher list and stores the selection key and a copy of the selection. It then adds
 * sections by what is selected: page settings for an empty selection; text, image or table
 * settings for a single object; fill, stroke and shape settings when every selected object is a
 * shape; and transparency and effects for any selection. Each row pairs a getter that reads the
 * first selected object with a setter that writes every selected object, so a mixed selection
 * shows the first object's values. The rows a section gets are chosen from values read at build
 * time, so a different paint kind or effect switch shows its rows only after a new build.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

partial class DesignForm : Form {

  // Sezione riutilizzabile: riempimento / sfumatura / immagine (forme e testo)
  void PaintSection(string title, List<Obj> objs, Func<Obj,PaintDef> getP, Action<Obj,PaintDef> setP, bool allowNone) {
    // The first object's paint decides which rows follow, so objs must hold at least one object.
    var pd = getP(objs[0]);
    var sec = Sec(title);
    // menu dei tipi: prima i pieni (Nessuno/Colore), poi le sfumature (lineare, radiale) e l'immagine
    string[] names = allowNone ? new string[] { "Nessuno", "Colore", "Sfumatura lineare", "Sfumatura radiale", "Immagine" }
                               : new string[] { "Colore", "Sfumatura lineare", "Sfumatura radiale" };
    // Menu index i always means paint kind i + off. Without the "Nessuno" entry the list starts
    // one kind later, so picking index 0 ("Colore") with allowNone false stores kind 1.
    int off = allowNone ? 0 : 1;
    AddDrop(sec, "Tipo", names, delegate(){ return getP(objs[0]).Kind - off; }, delegate(int i){
      // Each object gets its own clone, so later per-object edits never touch a shared instance.
      // A cancelled image picker leaves the paint unchanged.
      var nv = new PaintDef(); nv.Kind = i + off;
      // The picked picture is added to the document once, and every object gets a clone that
      // refers to that one image id.
      if (i + off == PaintKind.Image) { var png = PickImagePng(); if (png == null) return; nv.ImgId = Doc.AddImage(png); }
      foreach (var o in objs) setP(o, nv.Clone());
    }, true);
    // Picking a colour replaces the whole paint with a new solid PaintDef, so fields left over
    // from an earlier gradient or image are dropped.
    if (pd.Kind == PaintKind.Solid)
      AddColor(sec, "Colore", delegate(){ return getP(objs[0]).C; }, delegate(Color c){ foreach (var o in objs) setP(o, new PaintDef{Kind=PaintKind.Solid,C=c}); });
    else if (pd.Kind == PaintKind.Image) {
      // Each image row reads the object's paint, changes one field and writes it back through
      // setP, so the caller's setter runs on every edit.
      AddDrop(sec, "Adattamento", new string[] { "Stira alla forma", "Contenuta nella forma", "Riempie la forma (ritaglia)" },
        delegate(){ return getP(objs[0]).Fit; },
        delegate(int i){ foreach (var o in objs) { var p = getP(o); p.Fit = i; setP(o, p); } }, false);
      AddSlider(sec, "Ingrandimento", 0.2, 5, 0.01, "x", delegate(){ return getP(objs[0]).Zoom; },
        delegate(double v){ foreach (var o in objs) { var p = getP(o); p.Zoom = v; setP(o, p); } }, 1);
      AddSlider(sec, "Sposta in orizzontale", -1, 1, 0.01, "", delegate(){ return getP(objs[0]).OffX; },
        delegate(double v){ foreach (var o in objs) { var p = getP(o); p.OffX = v; setP(o, p); } }, 0);
      AddSlider(sec, "Sposta in verticale", -1, 1, 0.01, "", delegate(){ return getP(objs[0]).OffY; },
        delegate(double v){ foreach (var o in objs) { var p = getP(o); p.OffY = v; setP(o, p); } }, 0);
      // The picker runs first. Only when a picture was chosen is it added and its id shared by all
      // selected objects.
      AddButton(sec, "Sostituisci immagine...", delegate(){
        var png = PickImagePng(); if (png == null) return; var id = Doc.AddImage(png);
        Edit(delegate(){ foreach (var o in objs) { var p = getP(o); p.ImgId = id; setP(o, p); } });
      }, false);
      side.Add(sec, new Label { Text = "Doppio clic sulla forma = sposti l'immagine dentro la forma (Ctrl+rotellina = ingrandisci).",
        ForeColor=Th.Dim, Font=Th.F8, AutoSize=false }, 34);
    } else if (pd.Kind >= PaintKind.Linear) {
      // The bar starts on the first object's own paint. Its edits reach the objects only through
      // the Changed handler below, which gives each object a separate clone.
      var gb = new GradBar { P = pd, Swatches = Doc.Swatches };
      side.Add(sec, gb, 44);
      // The undo key "grad" is the same one passed to Edited in the Changed handler, so one drag
      // pairs a single undo push with its change events.
      gb.DragStart += delegate(object sd, EventArgs ev){ PushUndoCoalesced("grad"); };
      gb.Changed += delegate(object sd, EventArgs ev){ foreach (var o in objs) setP(o, gb.P.Clone()); Edited("grad"); };
      // On refresh the bar is pointed at the first object's current paint, because setP has since
      // replaced the instances it held.
      refreshers.Add(delegate(){ gb.P = getP(objs[0]); });
      // Only a linear gradient has an angle row. A radial one shows just the bar and the hint.
      if (pd.Kind == PaintKind.Linear)
        AddSlider(sec, "Angolo", 0, 360, 1, "°", delegate(){ return getP(objs[0]).Angle; }, delegate(double v){ foreach (var o in objs) { var p = getP(o); p.Angle = v; setP(o, p); } }, 0);
      side.Add(sec, new Label { Text = "Doppio clic sulla barra = nuovo punto, doppio clic su un punto = colore, trascina fuori = elimina.",
        ForeColor=Th.Dim, Font=Th.F8, AutoSize=false }, 34);
    }
  }

  /// <summary>
  /// Rebuilds every row from scratch and finishes with a relayout and a refresh, so the new
  /// controls show current values.
  /// </summary>
  void BuildProps() {
    // Refreshers hold closures over the objects of the last build, so they are emptied together
    // with the panel.
    side.Clear(); refreshers.Clear();
    // Stores a copy of the selection, so sideSel stays fixed when cv.Sel changes later.
    sideKey = KeyOf(); sideSel = cv.Sel.ToList();
    var sel = cv.Sel;
    // An empty selection shows page settings and returns early, which is why the sections below
    // can read sel[0] safely.
    if (sel.Count == 0) { BuildPageProps(); side.Relayout(); RefreshProps(); return; }
    // The shapes are typed as Obj so they can be passed to PaintSection, which takes a List<Obj>.
    var shapes = sel.OfType<ShapeObj>().Cast<Obj>().ToList();
    bool allShapes = shapes.Count == sel.Count;
    // These per-type sections are added only for a single object. The shared sections further down
    // are added after them.
    if (sel.Count == 1 && sel[0] is TextObj) BuildTextProps((TextObj)sel[0]);
    if (sel.Count == 1 && sel[0] is ImageObj) BuildImageProps((ImageObj)sel[0]);
    if (sel.Count == 1 && sel[0] is TableObj) BuildTableProps((TableObj)sel[0]);

    // Fill, stroke and shape rows appear only when every selected object is a shape. A mix such as
    // a shape plus a text frame skips all three.
    if (allShapes) {
      // The fill is left out only when every shape is a line. One non-line shape in the selection
      // brings the fill section back.
      bool allLines = shapes.All(delegate(Obj o){ return ((ShapeObj)o).Kind == ShapeKind.Line; });
      // RIEMPIMENTO (non per le linee)
      if (!allLines)
        PaintSection("RIEMPIMENTO", shapes, delegate(Obj o){ return ((ShapeObj)o).Fill; }, delegate(Obj o, PaintDef p){ ((ShapeObj)o).Fill = p; }, true);

      // CONTORNO
      var sec = Sec("CONTORNO");
      // The first shape's stroke, read now, decides whether the colour, width, cap, join and dash
      // rows are built.
      var st0 = ((ShapeObj)shapes[0]).Stroke;
      // Switching to "Colore" raises the width to at least 1, so a stroke that had width 0 becomes
      // visible. Each stroke is read, changed and assigned back through the property.
      AddDrop(sec, "Tipo", new string[] { "Nessuno", "Colore" }, delegate(){ return ((ShapeObj)shapes[0]).Stroke.P.Kind == PaintKind.None ? 0 : 1; },
        delegate(int i){ foreach (var o in shapes) { var st = ((ShapeObj)o).Stroke; if (i == 0) st.P.Kind = PaintKind.None; else { st.P.Kind = PaintKind.Solid; st.W = Math.Max(st.W, 1); } ((ShapeObj)o).Stroke = st; } }, true);
      if (st0.P.Kind != PaintKind.None) {
        // Picking a colour also forces the stroke kind to solid.
        AddColor(sec, "Colore", delegate(){ return ((ShapeObj)shapes[0]).Stroke.P.C; }, delegate(Color c){ foreach (var o in shapes) { var st = ((ShapeObj)o).Stroke; st.P.C = c; st.P.Kind = PaintKind.Solid; ((ShapeObj)o).Stroke = st; } });
        AddSlider(sec, "Spessore", 0, 60, 0.25, " pt", delegate(){ return ((ShapeObj)shapes[0]).Stroke.W; }, delegate(double v){ foreach (var o in shapes) { var st = ((ShapeObj)o).Stroke; st.W = v; ((ShapeObj)o).Stroke = st; } }, 1);
        AddDrop(sec, "Estremita'", new string[] { "Piatte", "Tonde", "Quadrate" }, delegate(){ return ((ShapeObj)shapes[0]).Stroke.Cap; },
          delegate(int i){ foreach (var o in shapes) { var st = ((ShapeObj)o).Stroke; st.Cap = i; ((ShapeObj)o).Stroke = st; } }, false);
        AddDrop(sec, "Angoli", new string[] { "Spigolo", "Tondi", "Smussati" }, delegate(){ return ((ShapeObj)shapes[0]).Stroke.Join; },
          delegate(int i){ foreach (var o in shapes) { var st = ((ShapeObj)o).Stroke; st.Join = i; ((ShapeObj)o).Stroke = st; } }, false);
        // Dash patterns line up with the menu entries by index: entry 1 "Tratti" stores "6 3". A
        // null dash counts as "" and shows "Continuo".
        string[] dashes = { "", "6 3", "1 3", "8 3 1 3", "2 2" };
        AddDrop(sec, "Tratteggio", new string[] { "Continuo", "Tratti", "Punti", "Tratto e punto", "Fitto" },
          delegate(){ return Array.IndexOf(dashes, ((ShapeObj)shapes[0]).Stroke.Dash ?? ""); },
          delegate(int i){ foreach (var o in shapes) { var st = ((ShapeObj)o).Stroke; st.Dash = dashes[i]; ((ShapeObj)o).Stroke = st; } }, false);
      }

      // FORMA (un solo oggetto)
      if (shapes.Count == 1) {
        // The shape rows work on this single shape through the captured s0, not through the
        // selection list.
        var s0 = (ShapeObj)shapes[0];
        var fm = Sec("FORMA");
        if (s0.Kind == ShapeKind.Rect)
          AddSlider(fm, "Angoli arrotondati", 0, 200, 0.5, " pt", delegate(){ return s0.Radius; },
            delegate(double v){ s0.Radius = v; }, 0);
        if (s0.Kind == ShapeKind.Polygon) {
          // The slider yields a double, which is rounded to an int: 5.6 becomes 6 sides.
          AddSlider(fm, "Lati", 3, 30, 1, "", delegate(){ return s0.Sides; },
            delegate(double v){ s0.Sides = (int)Math.Round(v); }, 5);
          AddSlider(fm, "Forma a stella (1 = poligono)", 0.1, 1, 0.01, "", delegate(){ return s0.Inner; },
            delegate(double v){ s0.Inner = v; }, 0.5);
        }
        // The conversion runs on the canvas selection at the moment of the click, inside Edit.
        if (s0.Kind != ShapeKind.Path)
          AddButton(fm, "Converti in tracciato (per modificare i nodi)", delegate(){ Edit(delegate(){ Ops.ToPaths(cv.Sel); }); }, false);
        if (s0.Kind == ShapeKind.Path)
          AddCheck(fm, "Riempimento pari-dispari (fori)", delegate(){ return s0.EvenOdd; },
            delegate(bool v){ s0.EvenOdd = v; }, false);
      }
    }

    // TRASPARENZA / EFFETTI (valgono per qualunque oggetto)
    var sTr = Sec("TRASPARENZA");
    // Opacity is stored from 0 to 1 and shown as a percentage: a slider value of 50 stores 0.5 on
    // every object.
    AddSlider(sTr, "Opacita'", 0, 100, 1, "%", delegate(){ return sel[0].Opacity * 100; },
      delegate(double v){ foreach (var o in sel) o.Opacity = v / 100.0; }, 100);
    var sFx = Sec("EFFETTI");
    // The shadow rows below are built only when the first object had a shadow at build time.
    AddCheck(sFx, "Ombra esterna", delegate(){ return sel[0].Shadow; }, delegate(bool v){ foreach (var o in sel) o.Shadow = v; }, true);
    if (sel[0].Shadow) {
      AddColor(sFx, "Colore ombra", delegate(){ return sel[0].ShColor; }, delegate(Color c){ foreach (var o in sel) o.ShColor = c; });
      AddSlider(sFx, "Spostamento orizzontale", -100, 100, 0.5, " pt", delegate(){ return sel[0].ShDx; }, delegate(double v){ foreach (var o in sel) o.ShDx = v; }, 4);
      AddSlider(sFx, "Spostamento verticale", -100, 100, 0.5, " pt", delegate(){ return sel[0].ShDy; }, delegate(double v){ foreach (var o in sel) o.ShDy = v; }, 4);
      AddSlider(sFx, "Sfocatura dell'ombra", 0, 60, 0.5, " pt", delegate(){ return sel[0].ShBlur; }, delegate(double v){ foreach (var o in sel) o.ShBlur = v; }, 6);
      AddSlider(sFx, "Opacita' dell'ombra", 0, 100, 1, "%", delegate(){ return sel[0].ShOpacity * 100; }, delegate(double v){ foreach (var o in sel) o.ShOpacity = v / 100.0; }, 50);
    }
    // Blur and edge feathering do not depend on the shadow switch, so they are always built.
    AddSlider(sFx, "Sfocatura dell'oggetto", 0, 60, 0.5, " pt", delegate(){ return sel[0].Blur; }, delegate(double v){ foreach (var o in sel) o.Blur = v; }, 0);
    AddSlider(sFx, "Sfumatura dei bordi (verso l'interno)", 0, 60, 0.5, " pt", delegate(){ return sel[0].Feather; }, delegate(double v){ foreach (var o in sel) o.Feather = v; }, 0);

    // OMBRA INTERNA
    AddCheck(sFx, "Ombra interna", delegate(){ return sel[0].InShadow; }, delegate(bool v){ foreach (var o in sel) o.InShadow = v; }, true);
    // The inner shadow rows follow the same rule: they are built only when the first object had an
    // inner shadow at build time.
    if (sel[0].InShadow) {
      AddColor(sFx, "Colore ombra interna", delegate(){ return sel[0].InColor; }, delegate(Color c){ foreach (var o in sel) o.InColor = c; });
      AddSlider(sFx, "Interna: spostamento orizzontale", -50, 50, 0.5, " pt", delegate(){ return sel[0].InDx; }, delegate(double v){ foreach (var o in sel) o.InDx = v; }, 2);
      AddSlider(sFx, "Interna: spostamento verticale", -50, 50, 0.5, " pt", delegate(){ return sel[0].InDy; }, delegate(double v){ foreach (var o in sel) o.InDy = v; }, 2);
      AddSlider(sFx, "Interna: sfocatura", 0, 60, 0.5, " pt", delegate(){ return sel[0].InBlur; }, delegate(double v){ foreach (var o in sel) o.InBlur = v; }, 4);
      AddSlider(sFx, "Interna: opacita'", 0, 100, 1, "%", delegate(){ return sel[0].InOpacity * 100; }, delegate(double v){ foreach (var o in sel) o.InOpacity = v / 100.0; }, 60);
    }

    // ORDINE / BLOCCO
    var sOrd = Sec("ORDINE E BLOCCO", false);
    AddButton(sOrd, "Blocca / sblocca l'oggetto", delegate(){ ToggleLock(); });

    // Relayout runs before RefreshProps, so the values are loaded into controls that are already
    // placed.
    side.Relayout(); RefreshProps();
  }

  // Le proprietà valgono per la testa del flusso di cui fa parte `clicked`
  // (anche se si è cliccato su un riquadro successivo)
  void BuildTextProps(TextObj clicked) {
    // Every text row edits the head of the thread. Only the linked-frames section below works on
    // the clicked frame.
    var t = ThreadFlow.Head(Doc, clicked);
    // una sola sezione: i campi valgono per la SELEZIONE DI TESTO se c'è, per tutto
    // il testo se non c'è alcuna selezione
    var s1 = Sec("TESTO");
    side.Add(s1, new Label { Text = "Doppio clic sul testo per scrivere sul foglio. Se selezioni una parte del testo, " +
      "carattere, dimensione, stile e colore valgono solo per quella parte; se non selezioni niente valgono per tutto il testo. " +
      "{p} = numero di pagina, {n} = totale pagine.", ForeColor=Th.Dim, Font=Th.F8, AutoSize=false }, 62);
    string[] fnames = FontNames();
    // Style shown is the one at the selection start while a part of the text is selected,
    // otherwise the text's own style.
    Func<TextSpan> eff = delegate(){ return cv.SelEff(t) ?? new TextSpan { Font = t.Font, Size = t.Size, Bold = t.Bold ? 1 : 0, Italic = t.Italic ? 1 : 0, Underline = t.Underline ? 1 : 0 }; };
    // While a part of the text is selected only that part is styled; otherwise the style goes to
    // the whole text. With no callback given, a text change just fits the frame height.
    Action<Action<TextSpan>,Action> apply = delegate(Action<TextSpan> f, Action recl){
      // While part of the text is selected the style goes only to that part, and the recl callback
      // does not run.
      if (cv.EditingSel(t)) { cv.StyleSelection(f); return; }
      // The effective style is changed and copied back to the text; the int flags map to booleans,
      // where 1 means true.
      var st = eff(); f(st);
      t.Font = st.Font; t.Size = st.Size; t.Bold = st.Bold == 1; t.Italic = st.Italic == 1; t.Underline = st.Underline == 1;
      (recl ?? delegate(){ AutoH(t); })();
    };
    // A font that is not in the list shows the first entry instead of an index of -1.
    AddDrop(s1, "Carattere", fnames, delegate(){ var si = Array.FindIndex(fnames, delegate(string n){ return string.Equals(n, eff().Font); }); return si < 0 ? 0 : si; },
      delegate(int i){ apply(delegate(TextSpan st){ st.Font = fnames[i]; }, null); });
    // The size callback replaces the default refit. Because apply copies the new size into t
    // before calling it, t.Size already equals v when the test runs, and the callback may turn
    // auto height off before it refits.
    AddSlider(s1, "Dimensione", 4, 300, 0.5, " pt", delegate(){ return eff().Size; },
      delegate(double v){ apply(delegate(TextSpan st){ st.Size = v; }, delegate(){ if (t.AutoH && v > t.Size * t.LineSp + 0.2) t.AutoH = false; AutoH(t); }); }, 18);
    AddCheck(s1, "Grassetto", delegate(){ return eff().Bold == 1; }, delegate(bool v){ apply(delegate(TextSpan st){ st.Bold = v ? 1 : 0; }, null); }, false);
    AddCheck(s1, "Corsivo", delegate(){ return eff().Italic == 1; }, delegate(bool v){ apply(delegate(TextSpan st){ st.Italic = v ? 1 : 0; }, null); }, false);
    AddCheck(s1, "Sottolineato", delegate(){ return eff().Underline == 1; }, delegate(bool v){ apply(delegate(TextSpan st){ st.Underline = v ? 1 : 0; }, null); }, false);
    // Alignment is set on the whole text directly, without apply, so it ignores a partial
    // selection.
    AddDrop(s1, "Allineamento", new string[] { "Sinistra", "Centro", "Destra", "Giustificato" },
      delegate(){ return t.Align; }, delegate(int i){ t.Align = i; AutoH(t); });
    // Paragraph rows act on the paragraph at the caret (the first one when not editing).
    Func<int> paraIdx = delegate(){ return t.ParaIndexAt(cv.EditPos(t)); };
    // With no paragraph format, the paragraph rows below show 0.
    Func<ParaFmt> paraNow = delegate(){ return t.ParaOf(t.Paras, paraIdx()); };
    // The paragraph menu is shifted by one: "Come il testo" stores Align -1, and "Centro" (index
    // 2) stores 1. The getter adds 1 back.
    AddDrop(s1, "Paragrafo: allineamento", new string[] { "Come il testo", "Sinistra", "Centro", "Destra", "Giustificato" },
      delegate(){ var p = paraNow(); return p == null ? 0 : p.Align + 1; },
      delegate(int i){ var pi = paraIdx(); if (pi >= 0) { t.StylePara(pi, delegate(ParaFmt p){ p.Align = i - 1; }); AutoH(t); } }, false);
    AddNum(s1, "Paragrafo: interlinea (0 = come il testo)", 0, 5, 2, delegate(){ var p = paraNow(); return p == null ? 0 : p.LineSp; },
      delegate(double v){ var pi = paraIdx(); if (pi >= 0) { t.StylePara(pi, delegate(ParaFmt p){ p.LineSp = v; }); AutoH(t); } });
    AddNum(s1, "Paragrafo: spazio sopra (pt)", 0, 200, 1, delegate(){ var p = paraNow(); return p == null ? 0 : p.SpaceBefore; },
      delegate(double v){ var pi = paraIdx(); if (pi >= 0) { t.StylePara(pi, delegate(ParaFmt p){ p.SpaceBefore = v; }); AutoH(t); } });
    // This line spacing is text-wide, while the paragraph row above sets one paragraph's spacing,
    // where 0 falls back to this value.
    AddSlider(s1, "Interlinea", 0.7, 3, 0.05, "", delegate(){ return t.LineSp; }, delegate(double v){ t.LineSp = v; AutoH(t); }, 1.2);
    AddSlider(s1, "Spaziatura lettere", -5, 30, 0.1, "", delegate(){ return t.Track; }, delegate(double v){ t.Track = v; AutoH(t); }, 0);
    // Turning auto height on refits the frame right away.
    AddCheck(s1, "Altezza della cornice automatica", delegate(){ return t.AutoH; }, delegate(bool v){ t.AutoH = v; AutoH(t); }, false);
    AddDrop(s1, "Allin. verticale", new string[] { "Alto", "Centro", "Basso" }, delegate(){ return t.VAlign; }, delegate(int i){ t.VAlign = i; AutoH(t); });

    // COLORE del testo (riempimento: colore o sfumatura)
    // No "none" or image for text colour, so the menu index is offset by 1.
    // A solid colour picked while a part of the text is selected goes to that part, a clone for
    // each span; otherwise the whole text gets it.
    PaintSection("COLORE DEL TESTO", new List<Obj> { t }, delegate(Obj o){ return ((TextObj)o).Fill; }, delegate(Obj o, PaintDef p){
      // The else branch is also taken for gradients picked during a partial selection, so those go
      // to the whole text.
      if (p.Kind == PaintKind.Solid && cv.EditingSel(t)) cv.StyleSelection(delegate(TextSpan sp){ sp.Fill = p.Clone(); });
      else ((TextObj)o).Fill = p;
    }, false);

    // Links are built for the clicked frame, not for the thread head, so each frame sets its own
    // next frame.
    BuildLinkProps(clicked);
  }

  // RIQUADRI COLLEGATI: il testo sta nel primo ("contenitore"); scrivendo in qualsiasi
  // altro si modifica tutta la catena e le righe scendono riquadro dopo riquadro.
  void BuildLinkProps(TextObj cur) {
    // The menu lists every other text frame of the document, with entry 0 meaning no next frame.
    var s = Sec("RIQUADRI COLLEGATI");
    var cands = new List<TextObj>();
    var names = new List<string>{ "(nessuno: il testo finisce qui)" };
    // Candidates come from the flattened items of every page, in page order, leaving out the
    // current frame.
    for (int p = 0; p < Doc.Pages.Count; p++)
      foreach (var x in Doc.Flatten(Doc.Pages[p].Items).OfType<TextObj>()) {
        if (ReferenceEquals(x, cur)) continue;
        cands.Add(x);
        // Newlines become spaces so the label stays on one line: "Hello\nworld" shows as "Hello
        // world".
        string snip = (x.Text ?? "").Replace("\n", " ");
        // The frame name is used only when the text is empty and the name is not. Otherwise the
        // text is cut to 22 characters plus "...". Page numbers are 1-based and the position is
        // rounded.
        names.Add("pag. " + (p+1) + ": " + (x.Name.Length > 0 && snip.Length == 0 ? x.Name : (snip.Length > 22 ? snip.Substring(0,22) + "..." : snip))
          + " (" + Math.Round(x.X) + "," + Math.Round(x.Y) + ")");
      }
    int idx = 0;
    // NextId 0 means no link. A next id that matches no candidate also leaves the menu at 0.
    for (int i = 0; i < cands.Count; i++) if (cur.NextId != 0 && cands[i].Id == cur.NextId) idx = i + 1;
    AddDrop(s, "Continua in", names.ToArray(), delegate(){ return idx; }, delegate(int i){
      // Picking the entry that is already current does nothing.
      if (i == idx) return;
      // Menu entries are one ahead of the candidates, so entry i is cands[i - 1], and entry 0
      // passes null to Link.
      TextObj nx = i == 0 ? null : cands[i - 1];
      ThreadFlow.Link(Doc, cur, nx);
    }, true);
    AddButton(s, "Aggiungi un riquadro collegato dopo questo", delegate(){
      // With auto height the new frame copies the text's height, otherwise the frame's; never
      // under 16. It goes 12 pt to the right, same Y and width. It gets an id, since Link joins
      // only frames that have one.
      double H = cur.AutoH ? TextLayout.Compute(cur, TextLayout.Resolve(cur.ShownText, PageIdx + 1, Doc.Pages.Count)).Height : cur.H;
      var nt = new TextObj {
        Text = "Il testo prosegue in questo riquadro: scrivici dentro, tutta la catena di riquadri collegati si aggiorna con lui.",
        X = cur.X + cur.W + 12, Y = cur.Y, W = cur.W, H = Math.Max(16, H) };
      // Ids are assigned before linking, and the new frame goes onto the current page.
      Edit(delegate(){ Doc.AssignIds(nt); Doc.Pages[PageIdx].Items.Add(nt); ThreadFlow.Link(Doc, cur, nt); });
      cv.SetSel(nt);
    }, false);
    side.Add(s, new Label { Text = "Il testo sta nel primo riquadro: scrivendo in uno qualsiasi si modifica tutta la catena. " +
      "Se cambi dimensione, stile o testo, le righe passano da un riquadro all'altro.",
      ForeColor=Th.Dim, Font=Th.F8, AutoSize=false }, 48);
  }

  // con "Altezza automatica" (e senza riquadro successivo) la cornice si adatta
  // all'altezza del testo, mai meno di una riga
  void AutoH(TextObj t) {
    // A frame that continues into another keeps its height, so its extra lines flow on into the
    // next frame.
    if (!t.AutoH || t.NextId != 0) return;
    // The page number (1-based) and the page count are passed for the {p} and {n} placeholders
    // before measuring.
    var ly = TextLayout.Compute(t, TextLayout.Resolve(t.ShownText, PageIdx + 1, Doc.Pages.Count));
    // The height is never less than one line: size 18 with line spacing 1.2 gives at least 21.6.
    t.H = Math.Max(t.Size * t.LineSp, ly.Height);
    UpdateGeometryFields();
  }

  /// <summary>
  /// Rows here write the single image object directly.
  /// </summary>
  void BuildImageProps(ImageObj im) {
    var sm = Sec("IMMAGINE");
    AddDrop(sm, "Adattamento", new string[] { "Stira alla cornice", "Contenuta nella cornice", "Riempie la cornice (ritaglia)" },
      delegate(){ return im.Fit; }, delegate(int i){ im.Fit = i; });
    AddSlider(sm, "Ingrandimento", 0.2, 5, 0.01, "x", delegate(){ return im.Zoom; }, delegate(double v){ im.Zoom = v; }, 1);
    AddSlider(sm, "Sposta in orizzontale", -1, 1, 0.01, "", delegate(){ return im.OffX; }, delegate(double v){ im.OffX = v; }, 0);
    AddSlider(sm, "Sposta in verticale", -1, 1, 0.01, "", delegate(){ return im.OffY; }, delegate(double v){ im.OffY = v; }, 0);
    // Only a chosen picture is added, and only the id change runs inside Edit.
    AddButton(sm, "Sostituisci immagine...", delegate(){ var png = PickImagePng(); if (png != null) Edit(delegate(){ im.ImgId = Doc.AddImage(png); }); }, false);
    AddButton(sm, "Cornice alle proporzioni dell'immagine", delegate(){ Edit(delegate(){
      // A missing picture leaves the frame unchanged.
      var img = Doc.GetImage(im.ImgId); if (img == null) return;
      // Rotation is rounded and wrapped to 0–359: -90 gives 270, 450 gives 90, and 89.6 gives 90.
      int rot = ((int)Math.Round(im.Rot) % 360 + 360) % 360;
      // A quarter turn swaps the sides: an 800x600 picture gives 1.333, rotated by 90 it gives 0.75.
      double a = (rot == 90 || rot == 270) ? (double)img.Height / img.Width : (double)img.Width / img.Height;
      // The height is kept and the width is rebuilt from it: height 300 with ratio 1.333 gives
      // width 400.
      im.W = im.H * a;
    }); }, false);
  }

  // Animazione di pagina: tempo dal precedente, transizione e pausa finale in millisecondi
  void BuildAnimProps(object sec, Page pg) {
    // Only pages after the first get a delay and a transition. A page not found in the list (index
    // -1) also shows the first-frame label.
    int i = Doc.Pages.IndexOf(pg);
    if (i > 0) {
      // The value is cast to int, so any fraction is cut off.
      AddNum(sec, "Tempo dal precedente (ms)", 0, 600000, 0, delegate(){ return pg.Dt; },
        delegate(double v){ pg.Dt = (int)v; });
      AddDrop(sec, "Transizione", Tween.EaseNames, delegate(){ return pg.Ease; },
        delegate(int v){ pg.Ease = v; });
    } else side.Add(sec, new Label { Text = "Primo fotogramma: l'animazione parte da qui.", ForeColor = Th.Dim, Font = Th.F8, AutoSize = false }, 20);
    // The final pause and the frame rate hold for the whole document, not per page.
    AddNum(sec, "Pausa finale (ms)", 0, 600000, 0, delegate(){ return Doc.EndHold; },
      delegate(double v){ Doc.EndHold = (int)v; });
    // The frame rate row is limited to 5–60.
    AddNum(sec, "Fotogrammi/s (transizioni)", 5, 60, 0, delegate(){ return Doc.Fps; }, delegate(double v){ Doc.Fps = (int)v; });
    AddButton(sec, "Anteprima animazione...", delegate(){ PreviewAnim(); });
  }

  /// <summary>
  /// Names are 1-based with the item count, for example "Master 2 (3 oggetti)", or "(vuota)" for a
  /// master with no items.
  /// </summary>
  string[] MasterNames() {
    return Doc.Masters.Select(delegate(Page m, int i){ return "Master " + (i + 1) + (m.Items.Count > 0 ? " (" + m.Items.Count + " oggetti)" : " (vuota)"); }).ToArray();
  }
}
