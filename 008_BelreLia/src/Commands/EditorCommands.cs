/*
 * Undoable editor commands, each holding the objects it edits plus the values to apply: Execute
 * writes the new state and Undo writes the old one. Most commands take both old and new values
 * from the caller. They must therefore be built from values read before the edit, or Undo restores
 * the wrong state. PageSetupCommand snapshots state itself at construction, and
 * RemoveElementCommand records its index at Execute. CompositeCommand groups several commands into
 * one step. Execute can be called again after Undo to redo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BelreLia.Models;

namespace BelreLia.Commands
{
    /// <summary>
    /// The constructor snapshots every template's current setup, so it must run before any template
    /// is changed. Only the template that is reference-equal to nameTarget receives the new state;
    /// the others are re-applied with their snapshot. If nameTarget is not in the list, Execute
    /// changes nothing.
    /// </summary>
    public class PageSetupCommand : IUndoableCommand
    {
        private readonly PageTemplate[] _templates;
        private readonly PageSetupState[] _before;
        private readonly PageSetupState[] _after;

        public PageSetupCommand(IReadOnlyList<PageTemplate> templates, PageTemplate nameTarget, PageSetupState after)
        {
            _templates = templates.ToArray();
            _before = _templates.Select(PageSetupState.Capture).ToArray();
            _after = _templates.Select(t => ReferenceEquals(t, nameTarget)
                ? after
                : PageSetupState.Capture(t)).ToArray();
        }

        public void Execute() => Apply(_after);
        public void Undo() => Apply(_before);

        private void Apply(PageSetupState[] states)
        {
            // Both arrays come from the same template array and have equal length; the double
            // bound only protects Apply.
            for (var i = 0; i < _templates.Length && i < states.Length; i++)
                states[i].ApplyTo(_templates[i]);
        }
    }

    public class AddElementCommand : IUndoableCommand
    {
        private readonly ObservableCollection<ElementBase> _col;
        private readonly ElementBase _el;
        public AddElementCommand(ObservableCollection<ElementBase> col, ElementBase el) { _col = col; _el = el; }
        /// <summary>
        /// New elements go to index 0; Undo removes by reference, so it works wherever the element
        /// has moved since.
        /// </summary>
        public void Execute() => _col.Insert(0, _el);
        public void Undo() => _col.Remove(_el);
    }

    public class RemoveElementCommand : IUndoableCommand
    {
        private readonly ObservableCollection<ElementBase> _col;
        private readonly ElementBase _el;
        /// <summary>
        /// Stays -1 until Execute finds the element.
        /// </summary>
        private int _idx = -1;
        public RemoveElementCommand(ObservableCollection<ElementBase> col, ElementBase el) { _col = col; _el = el; }
        public void Execute()
        {
            // The position is recorded on every Execute so Undo can put the element back where it
            // was. An element that is not in the collection is not removed, and the index stays
            // -1.
            _idx = _col.IndexOf(_el);
            if (_idx < 0) return;
            _col.RemoveAt(_idx);
        }
        public void Undo()
        {
            // Skips reinsertion if the element is already present, preventing duplicates.
            if (_col.Contains(_el)) return;
            // An unknown index, or one past the current end, appends instead. For example, an
            // element removed from index 5 of a collection that now has 3 items goes in at index
            // 3.
            var i = _idx < 0 || _idx > _col.Count ? _col.Count : _idx;
            _col.Insert(i, _el);
        }
    }

    /// <summary>
    /// Sets X and Y only; size and rotation are untouched.
    /// </summary>
    public class MoveElementCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly double _ox, _oy, _nx, _ny;
        public MoveElementCommand(ElementBase el, double ox, double oy, double nx, double ny)
        { _el = el; _ox = ox; _oy = oy; _nx = nx; _ny = ny; }
        public void Execute() { _el.X = _nx; _el.Y = _ny; }
        public void Undo() { _el.X = _ox; _el.Y = _oy; }
    }

    public class RenameElementCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly string _oldName, _newName;
        public RenameElementCommand(ElementBase el, string oldName, string newName)
        { _el = el; _oldName = oldName; _newName = newName; }
        public void Execute() => _el.Name = _newName;
        public void Undo() => _el.Name = _oldName;
    }

    public class IconSymbolCommand : IUndoableCommand
    {
        private readonly IconSymbolElement _el;
        private readonly string _oldId, _newId;
        public IconSymbolCommand(IconSymbolElement el, string oldId, string newId)
        { _el = el; _oldId = oldId; _newId = newId; }
        public void Execute() => _el.IconId = _newId;
        public void Undo() => _el.IconId = _oldId;
    }

    public class CompositeCommand : IUndoableCommand
    {
        private readonly List<IUndoableCommand> _cmds;
        /// <summary>
        /// The params array is copied into a list in the given order.
        /// </summary>
        public CompositeCommand(params IUndoableCommand[] cmds) { _cmds = cmds.ToList(); }
        public void Execute() { foreach (var c in _cmds) c.Execute(); }
        /// <summary>
        /// Undoes in reverse so each step sees the state its own Execute produced. For Add followed
        /// by Move, the Move is undone first, then the element is removed.
        /// </summary>
        public void Undo() { for (var i = _cmds.Count - 1; i >= 0; i--) _cmds[i].Undo(); }
    }

    public class RotationCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly double _oldRotation, _newRotation;
        public RotationCommand(ElementBase el, double oldRotation, double newRotation)
        { _el = el; _oldRotation = oldRotation; _newRotation = newRotation; }
        public void Execute() => _el.Rotation = _newRotation;
        public void Undo() => _el.Rotation = _oldRotation;
    }

    /// <summary>
    /// Changes Width and Height only, keeping X and Y; BoundsElementCommand covers edits that also
    /// move the element.
    /// </summary>
    public class ResizeElementCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly double _oldW, _oldH, _newW, _newH;
        public ResizeElementCommand(ElementBase el, double oldWidth, double oldHeight,
                                    double newWidth, double newHeight)
        { _el = el; _oldW = oldWidth; _oldH = oldHeight; _newW = newWidth; _newH = newHeight; }
        public void Execute() { _el.Width = _newW; _el.Height = _newH; }
        public void Undo() { _el.Width = _oldW; _el.Height = _oldH; }
    }

    /// <summary>
    /// A line is stored as a start point (X, Y), a length (Width) and a Rotation, so moving an
    /// endpoint can change all four together.
    /// </summary>
    public class LineEndpointsCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly double _ox, _oy, _ow, _or;
        private readonly double _nx, _ny, _nw, _nr;
        public LineEndpointsCommand(ElementBase el, double oldX, double oldY, double oldW, double oldRotation,
                                    double newX, double newY, double newW, double newRotation)
        { _el = el; _ox = oldX; _oy = oldY; _ow = oldW; _or = oldRotation; _nx = newX; _ny = newY; _nw = newW; _nr = newRotation; }
        public void Execute() => Apply(_nx, _ny, _nw, _nr);
        public void Undo() => Apply(_ox, _oy, _ow, _or);

        private void Apply(double x, double y, double w, double r)
        {
            _el.X = x;
            _el.Y = y;
            _el.Width = w;
            _el.Rotation = r;
            // LineElement height is forced to 0 on both Execute and Undo.
            if (_el is LineElement le) le.Height = 0;
        }
    }

    public class BoundsElementCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly double _ox, _oy, _ow, _oh;
        private readonly double _nx, _ny, _nw, _nh;
        private readonly double _oldFontSize, _newFontSize;
        private readonly bool _scaleFont;

        public BoundsElementCommand(ElementBase el, double oldX, double oldY, double oldW, double oldH,
                                    double newX, double newY, double newW, double newH,
                                    double oldFontSize = 0, double newFontSize = 0)
        {
            _el = el; _ox = oldX; _oy = oldY; _ow = oldW; _oh = oldH;
            _nx = newX; _ny = newY; _nw = newW; _nh = newH;
            _oldFontSize = oldFontSize; _newFontSize = newFontSize;
            // The font is changed only for a TextElement when both sizes are positive. For
            // example, 12 to 18 scales the text, while the default 0 arguments restrict the
            // command to position and size.
            _scaleFont = el is TextElement && oldFontSize > 0 && newFontSize > 0;
        }

        public void Execute()
        {
            _el.X = _nx;
            _el.Y = _ny;
            _el.Width = _nw;
            _el.Height = _nh;
            if (_scaleFont && _el is TextElement te) te.FontSize = _newFontSize;
        }

        public void Undo()
        {
            _el.X = _ox;
            _el.Y = _oy;
            _el.Width = _ow;
            _el.Height = _oh;
            if (_scaleFont && _el is TextElement te) te.FontSize = _oldFontSize;
        }
    }

    public class ReorderElementsCommand : IUndoableCommand
    {
        private readonly ObservableCollection<ElementBase> _col;
        private readonly List<ElementBase> _before, _after;

        public ReorderElementsCommand(ObservableCollection<ElementBase> col, IEnumerable<ElementBase> before, IEnumerable<ElementBase> after)
        {
            _col = col;
            _before = before.ToList();
            _after = after.ToList();
        }

        public void Execute() => Apply(_after);
        public void Undo() => Apply(_before);

        /// <summary>
        /// Moves each listed element into slot i in turn, so after step i the first i+1 slots match
        /// the list. For [A,B,C] and order [C,A,B], C moves from 2 to 0, then A and B are already
        /// in place. Listed elements absent from the collection are skipped, and elements not in
        /// the list end up after the placed ones.
        /// </summary>
        private void Apply(List<ElementBase> order)
        {
            for (var i = 0; i < order.Count; i++)
            {
                var from = _col.IndexOf(order[i]);
                if (from >= 0 && from != i) _col.Move(from, i);
            }
        }
    }

    /// <summary>
    /// The cell state arrays are stored as passed, not copied, so later changes to them alter what
    /// Execute and Undo restore.
    /// </summary>
    public class TableCellsCommand : IUndoableCommand
    {
        private readonly TableElement _table;
        private readonly TableElement.CellState[] _before, _after;

        public TableCellsCommand(TableElement table, TableElement.CellState[] before, TableElement.CellState[] after)
        {
            _table = table;
            _before = before;
            _after = after;
        }

        public void Execute() => _table.RestoreCells(_after);
        public void Undo() => _table.RestoreCells(_before);
    }

    /// <summary>单格文字撤销。</summary>
    public class TableCellTextCommand : IUndoableCommand
    {
        private readonly TableCell _cell;
        private readonly string _before, _after;

        public TableCellTextCommand(TableCell cell, string before, string after)
        {
            _cell = cell;
            _before = before;
            _after = after;
        }

        public void Execute() => _cell.Text = _after;
        public void Undo() => _cell.Text = _before;
    }

    /// <summary>文本元素正文撤销。</summary>
    public class TextElementTextCommand : IUndoableCommand
    {
        private readonly TextElement _el;
        private readonly string _before, _after;

        public TextElementTextCommand(TextElement el, string before, string after)
        {
            _el = el;
            _before = before;
            _after = after;
        }

        public void Execute() => _el.Text = _after;
        public void Undo() => _el.Text = _before;
    }

    /// <summary>
    /// Like the text commands, this stores caller-supplied strings and simply assigns them, so
    /// repeated Execute calls leave the same value.
    /// </summary>
    public class BarcodeValueCommand : IUndoableCommand
    {
        private readonly BarcodeElement _el;
        private readonly string _before, _after;
        public BarcodeValueCommand(BarcodeElement el, string before, string after)
        {
            _el = el;
            _before = before;
            _after = after;
        }

        public void Execute() => _el.Value = _after;
        public void Undo() => _el.Value = _before;
    }

    /// <summary>单个元素脚本变更。</summary>
    public class ElementScriptCommand : IUndoableCommand
    {
        private readonly ElementBase _el;
        private readonly string _before, _after;

        public ElementScriptCommand(ElementBase el, string before, string after)
        {
            _el = el;
            _before = before;
            _after = after;
        }

        /// <summary>
        /// Replaces the element's whole script string.
        /// </summary>
        public void Execute() => _el.Script = _after;
        public void Undo() => _el.Script = _before;
    }
}
