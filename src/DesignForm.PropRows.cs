/*
 * Builds the rows of the property panel: each Prop* method adds labelled editors to propTable for
 * the selection, a text object, a page, the document or the animation settings. The editors never
 * hold state of their own. Each one reads through a getter closure and writes through a setter
 * closure. Each also appends a refresher to Upd, so the controls can be brought back in line with
 * the model later. The handlers return early while the shared updating flag is set, so values
 * pushed in during a refresh are not written back. Panels that rebuild from scratch clear the
 * table and reset row before adding their rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

partial class DesignForm : Form
{
    // The container this panel fills: a label column and a control column, one row per property.
    TableLayoutPanel propTable = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
    /// <summary>
    /// Next free row of propTable. PropRow, PropSep and PropCk advance it, and any method that
    /// clears the table must set it back to 0, or new rows land below empty ones.
    /// </summary>
    int row;
    /// <summary>
    /// Multicast refresher that collects one closure per editor. Invoking it copies current model
    /// values into every control built so far.
    /// </summary>
    Action Upd;
    /// <summary>
    /// The canvas selection is re-read on each access. Methods that need a stable list call ToList
    /// once and close over that copy.
    /// </summary>
    IEnumerable<Obj> sel { get { return cv.Sel; } }
    /// <summary>
    /// Puts the caption in column 0 and the editor in column 1 of the same row, then moves row on
    /// by one.
    /// </summary>
    void PropRow(string label, Control c) { propTable.Controls.Add(new Label { Text = label, AutoSize = true }, 0, row); propTable.Controls.Add(c, 1, row++); }
    /// <summary>
    /// A thin sunken label that spans both columns and takes a row of its own, used as a visual
    /// divider.
    /// </summary>
    void PropSep() { var l = new Label { Height = 2, BorderStyle = BorderStyle.Fixed3D }; propTable.Controls.Add(l, 0, row++); propTable.SetColumnSpan(l, 2); }

    /// <summary>
    /// Drop-down editor. With rebuild set, the whole panel is rebuilt after the setter runs, for
    /// choices that change which other rows apply.
    /// </summary>
    void PropDD(string label, string[] items, Func<int> get, Action<int> set, bool rebuild = false)
    {
        var dd = new DropBtn(items);
        dd.SelectedIndexChanged += delegate (object obj, EventArgs e)
        {
            // Ignores index changes caused by a refresh, so refreshing never counts as an edit.
            if (updating)
            {
                return;
            }
            // Edited gets a key made of a type prefix plus the label before the model changes, so
            // each control reports under its own name.
            Edited("dd" + label);
            set(dd.Index);
            if (rebuild)
            {
                BuildProps();
            }
            // Picking from the list takes focus off the canvas. Returning it lets in-place text
            // editing continue.
            if (cv.IsEditingText)
            {
                cv.Focus();
            }
        };
        PropRow(label, dd);
        // The getter's index is assigned straight to the control. The guard above keeps that
        // assignment from looping back into the setter.
        Upd += delegate { dd.Index = get(); };
    }

    /// <summary>
    /// Slider editor. Unlike the others, it reports once per mouse press and then updates the view
    /// live on every value step.
    /// </summary>
    void PropSl(string label, double min, double max, Func<double> get, Action<double> set, bool inverted = false, bool sharp = false)
    {
        var sl = new PSlider(min, max);
        sl.Inverted = inverted;
        sl.Sharp = sharp;
        // PushUndoCoalesced is called on mouse down, not per value change, so a whole drag counts
        // as a single step under the "sl" + label key.
        sl.MouseDown += delegate { PushUndoCoalesced("sl" + label); };
        sl.ValueChanged += delegate
        {
            if (updating)
            {
                return;
            }
            set(sl.Value);
            // Slider steps bypass Edited and mark the document changed directly: dirty flag,
            // title, canvas repaint.
            dirty = true;
            UpdateTitle();
            cv.Invalidate();
            // Stopping and then starting settle restarts its interval, so it only elapses once the
            // slider has been still for that long.
            settle.Stop();
            settle.Start();
        };
        PropRow(label, sl);
        // SetSilently is used instead of assigning Value, so a refresh does not raise
        // ValueChanged.
        Upd += delegate { sl.SetSilently(get()); };
    }

    /// <summary>
    /// Colour-button editor. It reports under the "col" + label key and then hands the chosen
    /// colour to the setter.
    /// </summary>
    void PropCol(string label, Func<Color> get, Action<Color> set)
    {
        var cb = new ColorBtn();
        cb.ColorChanged += delegate
        {
            if (updating)
            {
                return;
            }
            Edited("col" + label);
            set(cb.Color);
        };
        PropRow(label, cb);
        Upd += delegate { cb.Color = get(); };
    }

    /// <summary>
    /// Check-box editor. It spans both columns because the box carries its own text, so there is no
    /// separate caption.
    /// </summary>
    void PropCk(string text, Func<bool> get, Action<bool> set, bool rebuild = false)
    {
        var cb = new CheckBox();
        cb.Text = text;
        cb.CheckedChanged += delegate
        {
            if (updating)
            {
                return;
            }
            Edited("ck" + text);
            set(cb.Checked);
            if (rebuild)
            {
                BuildProps();
            }
        };
        // Added straight to the table rather than through PropRow, because there is no label in
        // column 0.
        propTable.Controls.Add(cb, 0, row++);
        propTable.SetColumnSpan(cb, 2);
        Upd += delegate { cb.Checked = get(); };
    }

    /// <summary>
    /// Numeric editor with two decimals. Values reach the model as double and come back from it
    /// clamped to the box's range.
    /// </summary>
    void PropNum(string label, double min, double max, Func<double> get, Action<double> set)
    {
        var numericUpDown = new NumericUpDown
        {
            Minimum = (decimal)min,
            Maximum = (decimal)max,
            DecimalPlaces = 2,
            Width = 90
        };
        numericUpDown.ValueChanged += delegate
        {
            if (updating)
            {
                return;
            }
            Edited("num" + label);
            set((double)numericUpDown.Value);
        };
        PropRow(label, numericUpDown);
        Upd += delegate
        {
            // NumericUpDown.Value throws when set outside Minimum..Maximum, so the model value is
            // clamped first. For example, a stored 7 in a 0.4–5 box shows as 5.
            numericUpDown.Value = (decimal)Math.Max(min, Math.Min(max, get()));
        };
    }

    /// <summary>
    /// Fill editor for a group of objects. Every read uses objs[0], so objs must not be empty.
    /// Every write goes through getP then setP for each object, so the caller's setter decides
    /// where a value actually ends up.
    /// </summary>
    void PropFill(List<Obj> objs, Func<Obj, PaintDef> getP, Action<Obj, PaintDef> setP)
    {
        // Shifts the list index against the stored kind. When the first object is a ShapeObj, item
        // i means kind i + 1; otherwise item i is kind i. The getter subtracts off and clamps at
        // 0, so a stored kind below off still shows item 0.
        int off = (objs[0] is ShapeObj ? 1 : 0);
        PropDD("Riempimento", "Nessuno|Colore|Multicolore|Sfumatura lineare|Sfumatura radiale|Sfumatura conica|Immagine".Split('|'), () => Math.Max(0, getP(objs[0]).Kind - off), delegate (int i)
        {
            var kind = i + off;
            // An image fill needs a picture first. If PickImagePng gives null, nothing is changed.
            if (kind == PaintKind.Image)
            {
                var bodyPng = PickImagePng();
                if (bodyPng == null)
                {
                    return;
                }
                // The picture is added to the document once, and every selected object gets the
                // same key. Fit, zoom and offsets are reset so the picture starts unscaled and
                // unshifted.
                var key = Doc.AddImage(bodyPng);
                foreach (var current in objs)
                {
                    var paintDef = getP(current);
                    paintDef.Kind = PaintKind.Image;
                    paintDef.ImgId = key;
                    paintDef.Fit = FitMode.Fill;
                    paintDef.Zoom = 1.0;
                    paintDef.OffX = 0.0;
                    paintDef.OffY = 0.0;
                    setP(current, paintDef);
                }
            }
            else
            {
                foreach (var current in objs)
                {
                    var paintDef = getP(current);
                    // The comparisons treat kinds from Linear up to, but not including, Image as
                    // gradients. Moving into any kind from Linear on, from a non-gradient kind or
                    // from Image, seeds a fresh two-stop list.
                    if ((kind >= PaintKind.Linear && paintDef.Kind < PaintKind.Linear) || (kind >= PaintKind.Linear && paintDef.Kind == PaintKind.Image))
                    {
                        var main = paintDef.Main;
                        // The first stop is the main colour. The second moves each channel
                        // two-thirds of the way to 255 and keeps alpha. For example, R 30 gives
                        // (30 + 510) / 3 = 180.
                        paintDef.Stops = new List<GradStop>
                        {
                            new GradStop(0.0, main),
                            new GradStop(1.0, Color.FromArgb(main.A, (main.R + 510) / 3, (main.G + 510) / 3, (main.B + 510) / 3))
                        };
                    }
                    // Going from a gradient back to a plain colour keeps the first stop's colour,
                    // so the look changes as little as possible.
                    if (kind == PaintKind.Solid && paintDef.Kind >= PaintKind.Linear && paintDef.Kind < PaintKind.Image)
                    {
                        paintDef.C = paintDef.Stops[0].C;
                    }
                    // The kind is written only after the checks above, because they compare
                    // against the old kind.
                    paintDef.Kind = kind;
                    setP(current, paintDef);
                }
            }
        });
        // Colour, picture fit, zoom, offsets and angle all follow the same pattern. The row shows
        // the first object's value, and a change is written into every object's paint.
        PropCol("Colore", () => getP(objs[0]).C, delegate (Color c)
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                paintDef.C = c;
                setP(current, paintDef);
            }
        });
        PropDD("Riempimento immagine", new string[5]
        {
        "Riempi forma",
        "Allinea forma",
        "Adatta all'area",
        "Adatta in larghezza",
        "Adatta in altezza"
        }, () => getP(objs[0]).Fit, delegate (int i)
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                paintDef.Fit = i;
                setP(current, paintDef);
            }
        });
        PropNum("Zoom immagine", 0.1, 10.0, () => getP(objs[0]).Zoom, delegate (double v)
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                paintDef.Zoom = v;
                setP(current, paintDef);
            }
        });
        PropNum("Sposta X", -1000.0, 1000.0, () => getP(objs[0]).OffX, delegate (double v)
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                paintDef.OffX = v;
                setP(current, paintDef);
            }
        });
        PropNum("Sposta Y", -1000.0, 1000.0, () => getP(objs[0]).OffY, delegate (double v)
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                paintDef.OffY = v;
                setP(current, paintDef);
            }
        });
        // Replacing the picture changes only ImgId. Fit, zoom and offsets are left as they were,
        // unlike when switching the kind to Image.
        var button = new DropBtn
        {
            Text = "Cambia immagine…",
            Width = 160
        };
        button.Click += delegate
        {
            var bodyPng = PickImagePng();
            if (bodyPng == null)
            {
                return;
            }
            var imageId = Doc.AddImage(bodyPng);
            Edit(delegate
            {
                foreach (var current in objs)
                {
                    var paintDef = getP(current);
                    paintDef.ImgId = imageId;
                    setP(current, paintDef);
                }
            }, false);
        };
        PropRow("Immagine", button);
        PropNum("Ruota", -360.0, 360.0, () => getP(objs[0]).Angle, delegate (double v)
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                paintDef.Angle = v;
                setP(current, paintDef);
            }
        });
        // Gradient bar that edits the stops of the first object's paint, which Upd assigns to it
        // as P.
        var previewBox = new GradBar();
        // This handler has no updating guard and no Edited call. It marks the document changed the
        // same way a slider step does, including restarting settle.
        previewBox.Changed += delegate
        {
            foreach (var current in objs)
            {
                var paintDef = getP(current);
                // Each object gets a new list of new GradStop instances, so no two objects share
                // stop objects with each other or with the bar.
                paintDef.Stops = previewBox.P.Stops.Select((GradStop x) => new GradStop(x.Pos, x.C)).ToList();
                setP(current, paintDef);
            }
            dirty = true;
            UpdateTitle();
            cv.Invalidate();
            settle.Stop();
            settle.Start();
        };
        Upd += delegate
        {
            previewBox.P = getP(objs[0]);
            previewBox.Invalidate();
        };
        var grp = new GroupBox
        {
            Text = "Sfumatura",
            Width = 260,
            Height = 98,
            Margin = new Padding(2, 6, 2, 2)
        };
        // The bar is placed inside a fixed-size group box, and the box spans both table columns on
        // its own row.
        previewBox.SetBounds(6, 16, 232, 58);
        grp.Controls.Add(previewBox);
        propTable.Controls.Add(grp, 0, row++);
        propTable.SetColumnSpan(grp, 2);
    }

    /// <summary>
    /// Stroke editor. Only selected ShapeObj items take part, and with none of them selected, no
    /// rows are added.
    /// </summary>
    void PropStroke()
    {
        var sel = this.sel.ToList();
        var shapes = sel.Where((Obj o) => o is ShapeObj).ToList();
        if (shapes.Count == 0)
        {
            return;
        }
        PropDD("Bordo", new string[2]
        {
        "Nessuno",
        "Colore"
        }, () => (((ShapeObj)shapes[0]).Stroke.P.Kind != PaintKind.None) ? 1 : 0, delegate (int i)
        {
            foreach (ShapeObj current in shapes)
            {
                // Choosing item 0 clears every stroke. Choosing item 1 changes only shapes whose
                // stroke is None, giving them solid black and at least width 1 so the stroke is
                // visible. Shapes that already have a stroke keep their paint.
                if (i == 0)
                {
                    current.Stroke.P = PaintDef.None();
                }
                else if (current.Stroke.P.Kind == PaintKind.None)
                {
                    current.Stroke.P = PaintDef.Solid(Color.Black);
                    if (current.Stroke.W <= 0.0)
                    {
                        current.Stroke.W = 1.0;
                    }
                }
            }
        });
        PropCol("Colore bordo", () => ((ShapeObj)shapes[0]).Stroke.P.C, delegate (Color c)
        {
            foreach (ShapeObj obj in shapes)
            {
                // Picking a colour replaces the stroke paint with a solid one, whatever kind it
                // had before.
                obj.Stroke.P = PaintDef.Solid(c);
            }
        });
        PropSl("Spessore", 0.0, 40.0, () => ((ShapeObj)shapes[0]).Stroke.W, delegate (double v)
        {
            foreach (ShapeObj obj2 in shapes)
            {
                obj2.Stroke.W = v;
            }
        });
        PropDD("Estremità", new string[3]
        {
        "Quadra",
        "Tonda",
        "Piatta"
        }, () => ((ShapeObj)shapes[0]).Stroke.Cap, delegate (int i)
        {
            foreach (ShapeObj current in shapes)
            {
                current.Stroke.Cap = i;
            }
        });
        PropDD("Angoli", new string[3]
        {
        "Appuntiti",
        "Smussati",
        "Piatti"
        }, () => ((ShapeObj)shapes[0]).Stroke.Join, delegate (int i)
        {
            foreach (ShapeObj current in shapes)
            {
                current.Stroke.Join = i;
            }
        });
        // The dash pattern is stored as these display strings. The model holds exactly the text of
        // the chosen item.
        var dashes = new string[6]
        {
        "─────",
        "- - - -",
        "· · · ·",
        "─ ·─ ·",
        "──  ──",
        "─ ─ ─ "
        };
        // A stored pattern not found in the list gives IndexOf −1, which Max turns into item 0.
        PropDD("Tratteggio", dashes, () => Math.Max(0, Array.IndexOf(dashes, ((ShapeObj)shapes[0]).Stroke.Dash)), delegate (int i)
        {
            foreach (ShapeObj current in shapes)
            {
                current.Stroke.Dash = dashes[i];
            }
        });
    }

    /// <summary>
    /// General effect rows for the whole selection. They show the first object's values and write
    /// to every object, so the selection must not be empty.
    /// </summary>
    void PropGen()
    {
        var list = sel.ToList();
        // Opacities are stored as 0..1 and shown as percent. A stored 0.35 reads 35, and moving
        // the slider to 35 stores 0.35.
        PropSl("Opacità %", 0.0, 100.0, () => list[0].Opacity * 100.0, delegate (double v)
        {
            foreach (var current in list)
            {
                current.Opacity = v / 100.0;
            }
        }, false, false);
        PropCk("Ombra", () => list[0].Shadow, delegate (bool v)
        {
            foreach (var current in list)
            {
                current.Shadow = v;
            }
        }, false);
        PropCol("Colore ombra", () => list[0].ShColor, delegate (Color c)
        {
            foreach (var current in list)
            {
                current.ShColor = c;
            }
        });
        PropSl("Dist. X", -100.0, 100.0, () => list[0].ShDx, delegate (double v)
        {
            foreach (var current in list)
            {
                current.ShDx = v;
            }
        }, false, false);
        PropSl("Dist. Y", -100.0, 100.0, () => list[0].ShDy, delegate (double v)
        {
            foreach (var current in list)
            {
                current.ShDy = v;
            }
        }, false, false);
        PropSl("Sfoca ombra", 0.0, 40.0, () => list[0].ShBlur, delegate (double v)
        {
            foreach (var current in list)
            {
                current.ShBlur = v;
            }
        }, false, false);
        PropSl("Opacità ombra %", 0.0, 100.0, () => list[0].ShOpacity * 100.0, delegate (double v)
        {
            foreach (var current in list)
            {
                current.ShOpacity = v / 100.0;
            }
        }, false, false);
        PropSl("Sfuoca", 0.0, 40.0, () => list[0].Blur, delegate (double v)
        {
            foreach (var current in list)
            {
                current.Blur = v;
            }
        }, false, false);
        PropSl("Sfumatura", 0.0, 100.0, () => list[0].Feather, delegate (double v)
        {
            foreach (var current in list)
            {
                current.Feather = v;
            }
        }, false, false);
        // Divider between the drop-shadow group and the inner-shadow group.
        PropSep();
        PropCk("Ombra interna", () => list[0].InShadow, delegate (bool v)
        {
            foreach (var current in list)
            {
                current.InShadow = v;
            }
        }, false);
        PropCol("Colore interno", () => list[0].InColor, delegate (Color c)
        {
            foreach (var current in list)
            {
                current.InColor = c;
            }
        });
        PropSl("Dist. interna X", -100.0, 100.0, () => list[0].InDx, delegate (double v)
        {
            foreach (var current in list)
            {
                current.InDx = v;
            }
        }, false, false);
        PropSl("Dist. interna Y", -100.0, 100.0, () => list[0].InDy, delegate (double v)
        {
            foreach (var current in list)
            {
                current.InDy = v;
            }
        }, false, false);
        PropSl("Sfoca interna", 0.0, 40.0, () => list[0].InBlur, delegate (double v)
        {
            foreach (var current in list)
            {
                current.InBlur = v;
            }
        }, false, false);
        PropSl("Opacità interna %", 0.0, 100.0, () => list[0].InOpacity * 100.0, delegate (double v)
        {
            foreach (var current in list)
            {
                current.InOpacity = v / 100.0;
            }
        }, false, false);
    }

    /// <summary>
    /// Star-shape rows. Unlike the other selection editors, only the first selected ShapeObj is
    /// read and written.
    /// </summary>
    void PropStar()
    {
        var s0 = sel.FirstOrDefault((Obj o) => o is ShapeObj) as ShapeObj;
        if (s0 == null)
        {
            return;
        }
        PropSl("Raggio", 0.0, 100.0, () => s0.Radius, delegate (double v)
        {
            s0.Radius = v;
        }, false, false);
        // The box has two decimals, but the count is truncated when stored, so 5.75 becomes 5
        // points.
        PropNum("Punte", 3.0, 40.0, () => s0.Sides, delegate (double v)
        {
            s0.Sides = (int)v;
        });
        PropSl("Interno %", 1.0, 95.0, () => s0.Inner, delegate (double v)
        {
            s0.Inner = v;
        }, false, false);
        PropCk("Foro centrale", () => s0.EvenOdd, delegate (bool v)
        {
            s0.EvenOdd = v;
        }, false);
    }

    /// <summary>
    /// Full panel for one text object. It clears the table and starts again at row 0, so it
    /// replaces whatever rows were there. Character settings go either to the selected spans or to
    /// the whole object, depending on whether a selection is being edited in it.
    /// </summary>
    void PropTextFormat(TextObj t)
    {
        propTable.Controls.Clear();
        row = 0;
        var fnames = FontNames();
        // Chooses the target of a character edit. With a selection being edited in t, only forSel
        // is applied to the selected spans; otherwise forAll changes the object.
        Action<Action<TextSpan>, Action> apply = delegate (Action<TextSpan> forSel, Action forAll)
        {
            if (cv.EditingSel(t))
            {
                cv.StyleSelection(forSel);
                return;
            }
            forAll();
        };
        // Style in effect at the current selection. Null means no span overrides, and the getters
        // below then fall back to the object's own values.
        Func<TextSpan> eff = () => cv.SelEff(t);
        PropDD("Carattere", fnames, delegate
        {
            var textSpan = eff();
            // A font name missing from the installed list shows as the first entry.
            return Math.Max(0, Array.IndexOf(fnames, (textSpan != null) ? textSpan.Font : t.Font));
        }, delegate (int i)
        {
            apply(delegate (TextSpan sp)
            {
                sp.Font = fnames[i];
            }, delegate
            {
                t.Font = fnames[i];
                // Changes to the whole object that can alter text size call AutoH(t) afterwards.
                // Underline and vertical alignment do not.
                AutoH(t);
            });
        }, false);
        PropNum("Dimensione", 4.0, 400.0, delegate
        {
            var textSpan = eff();
            return (textSpan != null) ? textSpan.Size : t.Size;
        }, delegate (double v)
        {
            apply(delegate (TextSpan sp)
            {
                sp.Size = v;
            }, delegate
            {
                t.Size = v;
                AutoH(t);
            });
        });
        PropCk("Grassetto", delegate
        {
            var textSpan = eff();
            // Span flags are ints where only 1 reads as on; the object keeps a bool. Writing to
            // spans stores 1 or 0.
            return (textSpan != null) ? (textSpan.Bold == 1) : t.Bold;
        }, delegate (bool v)
        {
            apply(delegate (TextSpan sp)
            {
                sp.Bold = (v ? 1 : 0);
            }, delegate
            {
                t.Bold = v;
                AutoH(t);
            });
        }, false);
        PropCk("Corsivo", delegate
        {
            var textSpan = eff();
            return (textSpan != null) ? (textSpan.Italic == 1) : t.Italic;
        }, delegate (bool v)
        {
            apply(delegate (TextSpan sp)
            {
                sp.Italic = (v ? 1 : 0);
            }, delegate
            {
                t.Italic = v;
                AutoH(t);
            });
        }, false);
        PropCk("Sottolineato", delegate
        {
            var textSpan = eff();
            return (textSpan != null) ? (textSpan.Underline == 1) : t.Underline;
        }, delegate (bool v)
        {
            apply(delegate (TextSpan sp)
            {
                sp.Underline = (v ? 1 : 0);
            }, delegate
            {
                t.Underline = v;
            });
        }, false);
        PropDD("Allineamento", new string[4]
        {
        "A sinistra",
        "Centrato",
        "A destra",
        "Giustificato"
        }, () => t.Align, delegate (int i)
        {
            t.Align = i;
            AutoH(t);
        }, false);
        // Paragraph rows act on the paragraph holding the canvas edit position. The index is
        // looked up again on every read and write, so it follows the caret.
        Func<int> paraIdx = () => t.ParaIndexAt(cv.EditPos(t));
        // A paragraph without its own format reads as a fresh ParaFmt, so the rows still have
        // values to show.
        Func<ParaFmt> paraNow = () => t.ParaOf(t.Paras, paraIdx()) ?? new ParaFmt();
        PropDD("Allineamento paragrafo", new string[5]
        {
        "Predefinito",
        "A sinistra",
        "Centrato",
        "A destra",
        "Giustificato"
        }, () => paraNow().Align + 1, delegate (int i)
        {
            t.StylePara(paraIdx(), delegate (ParaFmt p)
            {
                p.Align = i - 1;
            });
            AutoH(t);
        }, false);
        PropNum("Interlinea", 0.4, 5.0, () => paraNow().LineSp, delegate (double v)
        {
            t.StylePara(paraIdx(), delegate (ParaFmt p)
            {
                p.LineSp = v;
            });
            AutoH(t);
        });
        PropNum("Spazio prima", 0.0, 10.0, () => paraNow().SpaceBefore, delegate (double v)
        {
            t.StylePara(paraIdx(), delegate (ParaFmt p)
            {
                p.SpaceBefore = v;
            });
            AutoH(t);
        });
        PropNum("Interlinea righe vuote", 0.4, 5.0, () => t.LineSp, delegate (double v)
        {
            t.LineSp = v;
            AutoH(t);
        });
        PropNum("Spaziatura lettere", -0.1, 1.0, delegate
        {
            var textSpan = eff();
            // A NaN track on the span means it does not override tracking, so the object's value
            // is shown.
            return ((textSpan != null) && !double.IsNaN(textSpan.Track)) ? textSpan.Track : t.Track;
        }, delegate (double v)
        {
            apply(delegate (TextSpan sp)
            {
                sp.Track = v;
            }, delegate
            {
                t.Track = v;
                AutoH(t);
            });
        });
        PropCk("Altezza automatica", () => t.AutoH, delegate (bool v)
        {
            t.AutoH = v;
            AutoH(t);
        }, false);
        PropDD("Allinea testo verticale", new string[3]
        {
        "In alto",
        "Centrato",
        "In basso"
        }, () => t.VAlign, delegate (int i)
        {
            t.VAlign = i;
        }, false);
        // The fill rows work on a one-item list holding t.
        PropFill(new List<Obj> { t }, (Obj o) => ((TextObj)o).Fill, delegate (Obj o, PaintDef p)
        {
            // While a selection is being edited, a solid fill goes into each selected span as its
            // own clone, and the object's fill is left unchanged. Other kinds always go to the
            // object.
            if ((p.Kind == PaintKind.Solid) && cv.EditingSel(t))
            {
                cv.StyleSelection(delegate (TextSpan sp)
                {
                    sp.Fill = p.Clone();
                });
                return;
            }
            ((TextObj)o).Fill = p;
        });
    }

    /// <summary>
    /// Lists as targets only other unlocked frames that have no predecessor, and the current
    /// successor. Item n maps to candidates[n − 1], and item 0 unlinks.
    /// </summary>
    void PropLink(TextObj t)
    {
        // Gathers link targets from every page, including items nested inside groups. The filter
        // is explained in the summary above.
        var candidates = new List<TextObj>();
        foreach (var text in Doc.Pages.SelectMany(p => Doc.Flatten(p.Items)).OfType<TextObj>())
        {
            if (((text != t) && !text.Locked) && (ThreadFlow.Head(Doc, text) == text || text.Id == t.NextId))
            {
                candidates.Add(text);
            }
        }

        var items = new string[candidates.Count + 1];
        items[0] = "(nessuno — testo indipendente)";
        for (var n = 1; n <= candidates.Count; n++)
        {
            // The caption names the 1-based page that holds the candidate. FindIndex gives −1 when
            // no page holds it, which would read as page 0.
            items[n] = "Continua nel riquadro in " + "pagina " + (Doc.Pages.FindIndex(p => Doc.Flatten(p.Items).Contains(candidates[n - 1])) + 1);
        }

        // Works out, once, which item matches the current successor (0 when there is none). The
        // getter returns this fixed value, which stays correct because the panel is rebuilt after
        // every change.
        var idx = 0;
        var pos = 0;
        foreach (var candidate in candidates)
        {
            if (candidate.Id == t.NextId)
            {
                idx = pos + 1;
                break;
            }
            pos++;
        }
        PropDD("Continua da", items, () => idx, delegate (int i)
        {
            var cur = (i == 0) ? null : candidates[i - 1];
            // Link refuses a target that would close a loop, and then only the status line reports
            // it.
            if ((cur != null) && !ThreadFlow.Link(Doc, t, cur))
            {
                status.Text = "Collegamento non possibile (si formerebbe un anello).";
            }
            else
            {
                if (cur == null)
                {
                    // Choosing item 0 unlinks by linking to null.
                    ThreadFlow.Link(Doc, t, null);
                }
                // Linked frames get fixed heights, both this one and the head of its chain, so
                // text can flow from one frame into the next.
                t.AutoH = false;
                var head = ThreadFlow.Head(Doc, t);
                head.AutoH = false;
                status.Text = (cur == null) ? "Collegamento tolto." : "Il testo continua nel riquadro scelto.";
            }
            dirty = true;
            UpdateTitle();
            cv.Invalidate();
            // The rebuild is posted so it runs after the dropdown's own event handler has
            // returned, not inside it.
            BeginInvoke(new Action(delegate
            {
                BuildProps();
            }));
        }, false);
        var dropBtn = new DropBtn();
        dropBtn.Text = "Aggiungi riquadro collegato";
        dropBtn.Width = 200;
        dropBtn.Click += delegate
        {
            // Takes the full snapshot before anything in the document changes.
            PushUndoFull();
            // The new frame goes on the next page when there is one and a master is not being
            // edited. Otherwise it goes on the current page.
            var nextPage = (PageIdx + 1 < Doc.Pages.Count) && !EditingMaster;
            var page = nextPage ? Doc.Pages[PageIdx + 1] : CurPage;
            var tb = new TextObj
            {
                Text = "",
                W = t.W,
                H = t.H,
                X = t.X,
                Y = nextPage ? t.Y : Math.Min(t.Y + t.H + 16.0, Math.Max(0.0, CurPage.H - t.H)),
                AutoH = false,
                Name = "Testo collegato",
                VAlign = t.VAlign
            };
            Doc.AssignIds(tb);
            page.Items.Add(tb);
            // The new frame takes over t's old successor before t is linked to it, so it is
            // slotted into an existing chain rather than cutting off the rest.
            tb.NextId = t.NextId;
            ThreadFlow.Link(Doc, t, tb);
            t.AutoH = false;
            ThreadFlow.Head(Doc, t).AutoH = false;
            dirty = true;
            UpdateTitle();
            cv.Invalidate();
            // PageIdx + 2 is the 1-based number of the next page.
            status.Text = "Riquadro collegato aggiunto" + (nextPage ? (" nella pagina " + (PageIdx + 2)) : "") + ": ridimensionalo o spostalo, il testo si ridistribuisce da solo.";
            BuildProps();
        };
        PropRow("Concatenazione", dropBtn);
    }

    /// <summary>
    /// Picture rows for an image object, plus buttons to replace the picture and to match the
    /// frame's shape to it.
    /// </summary>
    void PropImageFit(ImageObj im)
    {
        // Fit value 0 has an empty caption, so a frame reset by the crop button below shows a
        // blank choice.
        PropDD("Adatta immagine", new string[5]
        {
        "",
        "Normale",
        "Riempi forma",
        "Riempi forma centrando",
        "Sposta e ridimensiona"
        }, () => im.Fit, delegate (int i)
        {
            im.Fit = i;
        }, false);
        PropNum("Zoom immagine", 0.1, 10.0, () => im.Zoom, delegate (double v)
        {
            im.Zoom = v;
        });
        PropNum("Sposta X", -1000.0, 1000.0, () => im.OffX, delegate (double v)
        {
            im.OffX = v;
        });
        PropNum("Sposta Y", -1000.0, 1000.0, () => im.OffY, delegate (double v)
        {
            im.OffY = v;
        });
        var button = new DropBtn();
        button.Text = "Cambia immagine…";
        button.Width = 160;
        button.Click += delegate
        {
            OpenFileDialog open = new OpenFileDialog
            {
                Filter = "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Tutti i file|*.*"
            };
            // The dialog is disposed after use whether the file is picked or not.
            using (open)
            {
                if (open.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // A file that cannot be loaded is reported in a message box and leaves the image
                // unchanged.
                try
                {
                    var png = LoadAsPng(open.FileName);
                    Edit(delegate
                    {
                        im.ImgId = Doc.AddImage(png);
                    }, false);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message);
                }
            }
        };
        PropRow("Immagine", button);
        var cropBtn = new DropBtn();
        cropBtn.Text = "Ritaglia immagine…";
        cropBtn.Width = 160;
        cropBtn.Click += delegate
        {
            var img = Doc.GetImage(im.ImgId);
            if (img == null)
            {
                return;
            }
            Edit(delegate
            {
                // The height is set from the width so the frame takes the picture's aspect ratio,
                // and fit goes back to 0. For example, W 300 with a 1200×800 picture gives H 200.
                im.H = im.W * img.Height / img.Width;
                im.Fit = 0;
            }, false);
        };
        PropRow(" ", cropBtn);
    }

    /// <summary>
    /// Page panel. It rebuilds the table from row 0 and edits either the master being edited or the
    /// current page. pg is captured once, so every closure works on that one page object.
    /// </summary>
    void PropPage()
    {
        propTable.Controls.Clear();
        row = 0;
        var pg = EditingMaster ? Doc.Masters[Doc.EditIdx] : CurPage;
        // Master-only buttons that add a new master and switch editing to it.
        if (EditingMaster)
        {
            var newBtn = new DropBtn
            {
                Text = "Come pagina…",
                Width = 130
            };
            newBtn.Click += delegate
            {
                PushUndoFull();
                // A blank master with the same size as pg and a transparent background.
                var master = new Page
                {
                    W = pg.W,
                    H = pg.H,
                    Bg = Color.Transparent
                };
                Doc.Masters.Add(master);
                Doc.EditIdx = Doc.Masters.Count - 1;
                dirty = true;
                UpdateTitle();
                // The old selection belongs to the page being left, so it is cleared.
                cv.SetSel(new Obj[0]);
                cv.Invalidate();
                BuildProps();
            };
            PropRow("Crea una pagina master", newBtn);
            var copyBtn = new DropBtn
            {
                Text = "Copia pagina…",
                Width = 130
            };
            copyBtn.Click += delegate
            {
                PushUndoFull();
                // Items in the copy get new ids from Ops.ReId, so they do not clash with the
                // originals' ids.
                var page = pg.Clone();
                foreach (var item in page.Items)
                {
                    Ops.ReId(Doc, item);
                }
                Doc.Masters.Add(page);
                Doc.EditIdx = Doc.Masters.Count - 1;
                dirty = true;
                UpdateTitle();
                cv.SetSel(new Obj[0]);
                cv.Invalidate();
                BuildProps();
            };
            PropRow("Copia pagina", copyBtn);
        }
        PropDD("Formato", new string[7]
        {
        "A4",
        "A3",
        "A5",
        "Letter",
        "Legal",
        "Poster",
        "Personalizzato"
        }, delegate
        {
            // Matches the size in mm to the first six standard sizes within 0.6 mm, first upright
            // and then with width and height swapped. No match selects item 6, "Personalizzato".
            for (var a = 0; a < 6; a++)
            {
                if (Math.Abs(Units.ToMm(pg.W) - Ops.PageMm[a][0]) < 0.6 && Math.Abs(Units.ToMm(pg.H) - Ops.PageMm[a][1]) < 0.6)
                {
                    return a;
                }
            }
            for (var a = 0; a < 6; a++)
            {
                if (Math.Abs(Units.ToMm(pg.H) - Ops.PageMm[a][0]) < 0.6 && Math.Abs(Units.ToMm(pg.W) - Ops.PageMm[a][1]) < 0.6)
                {
                    return a;
                }
            }
            return 6;
        }, delegate (int i)
        {
            // A standard size keeps the current orientation. When W > H, the longer value goes to
            // the width. Choosing item 6 leaves the size as it is.
            if (i < 6)
            {
                var landscape = pg.W > pg.H;
                pg.W = Units.FromMm(Ops.PageMm[i][landscape ? 1 : 0]);
                pg.H = Units.FromMm(Ops.PageMm[i][landscape ? 0 : 1]);
                cv.FitPage();
            }
            strip.ClearAll();
        }, false);
        PropNum("Larghezza mm", 10.0, 20000.0, () => Units.ToMm(pg.W), delegate (double v)
        {
            pg.W = Units.FromMm(v);
            strip.ClearAll();
        });
        PropNum("Altezza mm", 10.0, 20000.0, () => Units.ToMm(pg.H), delegate (double v)
        {
            pg.H = Units.FromMm(v);
            strip.ClearAll();
        });
        var button = new DropBtn();
        button.Text = "Ruota 90° (verticale/orizzontale)";
        button.Width = 200;
        button.Click += delegate
        {
            Edit(delegate
            {
                var w = pg.W;
                pg.W = pg.H;
                pg.H = w;
                strip.ClearAll();
                cv.FitPage();
            }, false);
        };
        PropRow("Orientamento", button);
        PropCol("Colore pagina", () => pg.Bg, delegate (Color c)
        {
            pg.Bg = c;
            strip.Invalidate(pg);
        });
        PropCk("Usa pagina predefinita", () => pg.UseMaster, delegate (bool v)
        {
            pg.UseMaster = v;
        }, false);
        // With no masters the list has a single "-" item. Captions cut master names after 32
        // characters.
        PropDD("Pagina predefinita", (Doc.Masters.Count == 0) ? new string[1]
        {
        "-"
        } : (from i in Enumerable.Range(0, Doc.Masters.Count)
        select string.Format("Master {0} {1}", i + 1, Doc.Masters[i].Name.Length > 32 ? Doc.Masters[i].Name.Substring(0, 32) : Doc.Masters[i].Name)).ToArray(), () => Math.Min(pg.MasterIdx, Doc.Masters.Count - 1), delegate (int i)
        {
            pg.MasterIdx = i;
            strip.Invalidate(pg);
        }, false);
        var applyAllBtn = new DropBtn();
        applyAllBtn.Text = "Applica a tutte le pagine";
        applyAllBtn.Width = 170;
        applyAllBtn.Click += delegate
        {
            // Copies this page's master choice to every page in Doc.Pages. Masters are not
            // changed.
            Edit(delegate
            {
                foreach (var page in Doc.Pages)
                {
                    page.MasterIdx = pg.MasterIdx;
                }
                strip.ClearAll();
            }, true);
        };
        PropRow("Applica a tutte le pagine", applyAllBtn);
        // Margins and gutter are stored in document units and shown in millimetres, converted both
        // ways through Units.
        PropNum("Margine mm: alto", 0.0, 500.0, () => Units.ToMm(pg.MTop), delegate (double v)
        {
            pg.MTop = Units.FromMm(v);
        });
        PropNum("Margine mm: basso", 0.0, 500.0, () => Units.ToMm(pg.MBottom), delegate (double v)
        {
            pg.MBottom = Units.FromMm(v);
        });
        PropNum("Margine mm: sinistra", 0.0, 500.0, () => Units.ToMm(pg.MLeft), delegate (double v)
        {
            pg.MLeft = Units.FromMm(v);
        });
        PropNum("Margine mm: destra", 0.0, 500.0, () => Units.ToMm(pg.MRight), delegate (double v)
        {
            pg.MRight = Units.FromMm(v);
        });
        PropNum("Colonne", 1.0, 24.0, () => pg.Cols, delegate (double v)
        {
            // The column count is truncated to an int when stored.
            pg.Cols = (int)v;
        });
        PropNum("Spazio mm: colonne", 0.0, 100.0, () => Units.ToMm(pg.Gutter), delegate (double v)
        {
            pg.Gutter = Units.FromMm(v);
        });
        var clearGuidesBtn = new DropBtn();
        clearGuidesBtn.Text = "Cancella tutte le guide di questa pagina";
        clearGuidesBtn.Width = 200;
        clearGuidesBtn.Click += delegate
        {
            Edit(delegate
            {
                pg.Guides.Clear();
            }, false);
        };
        PropRow("Guide", clearGuidesBtn);
    }

    /// <summary>
    /// Document panel. It starts again at row 0 and works on the master being edited or the current
    /// page.
    /// </summary>
    void PropDoc()
    {
        propTable.Controls.Clear();
        row = 0;
        var pg = EditingMaster ? Doc.Masters[Doc.EditIdx] : CurPage;
        var x = new TextBox();
        x.Width = 220;
        x.Text = Doc.Title;
        // Typing writes the title straight into the document and marks it changed, with no Edited
        // call.
        x.TextChanged += delegate
        {
            if (updating)
            {
                return;
            }
            Doc.Title = x.Text;
            dirty = true;
            UpdateTitle();
        };
        Upd += delegate
        {
            // The box is rewritten only when it differs from the title, so a refresh does not
            // reset the text, and raise TextChanged, while it already matches.
            if (x.Text != Doc.Title)
            {
                x.Text = Doc.Title;
            }
        };
        var swapBtn = new DropBtn();
        swapBtn.Text = "Scambia larghezza e altezza";
        swapBtn.Width = 170;
        // Swaps width and height of pg inside an Edit and refits the view.
        swapBtn.Click += delegate
        {
            Edit(delegate
            {
                var w = pg.W;
                pg.W = pg.H;
                pg.H = w;
                strip.ClearAll();
                cv.FitPage();
            }, false);
        };
        PropRow("Orientamento", swapBtn);
        var applyBtn = new DropBtn();
        applyBtn.Text = "Applica a tutte le pagine";
        applyBtn.Width = 170;
        // Copies pg's master choice to every page, as in the page panel.
        applyBtn.Click += delegate
        {
            Edit(delegate
            {
                foreach (var other in Doc.Pages)
                {
                    other.MasterIdx = pg.MasterIdx;
                }
                strip.ClearAll();
            }, true);
        };
        PropRow("Pagina predefinita", applyBtn);
        var guidesBtn = new DropBtn();
        guidesBtn.Text = "Cancella le guide di questa pagina";
        guidesBtn.Width = 200;
        guidesBtn.Click += delegate
        {
            Edit(delegate
            {
                pg.Guides.Clear();
            }, false);
        };
        PropRow("Guide", guidesBtn);
    }

    /// <summary>
    /// Animation panel for the master being edited or the current page. It starts again at row 0.
    /// </summary>
    void PropAnim()
    {
        propTable.Controls.Clear();
        row = 0;
        var pg = EditingMaster ? Doc.Masters[Doc.EditIdx] : CurPage;
        PropNum("Durata, in frame", 1.0, 6000.0, () => pg.Dt, delegate (double v)
        {
            // The duration in frames is truncated to an int.
            pg.Dt = (int)v;
        });
        PropDD("Easing", new string[3]
        {
        "Lineare",
        "Morbido",
        "Personalizzato"
        }, () => pg.Ease, delegate (int v)
        {
            // Easing marks the document changed by itself and does not call UpdateTitle.
            pg.Ease = v;
            dirty = true;
        }, false);
    }
}
