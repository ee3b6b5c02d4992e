using System;
using System.Collections.Generic;

namespace BelreLia.Commands
{
    /// <summary>
    /// One editor change that can be applied and taken back.
    /// </summary>
    public interface IUndoableCommand
    {
        void Execute();
        void Undo();
    }

    /// <summary>
    /// Execute runs a command and records it; a new command clears the redo side.
    /// StateChanged is raised after every change of CanUndo/CanRedo/Depth.
    /// </summary>
    public class UndoRedoStack
    {
        private readonly Stack<IUndoableCommand> _undo = new();
        private readonly Stack<IUndoableCommand> _redo = new();

        public event EventHandler? StateChanged;

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        /// <summary>
        /// Number of steps that can be undone.
        /// </summary>
        public int Depth => _undo.Count;

        public void Execute(IUndoableCommand command)
        {
            command.Execute();
            _undo.Push(command);
            _redo.Clear();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Undo()
        {
            if (!_undo.TryPop(out var command)) return;
            command.Undo();
            _redo.Push(command);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Redo()
        {
            if (!_redo.TryPop(out var command)) return;
            command.Execute();
            _undo.Push(command);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Replaces the whole document from JSON. Undo is skipped when there was no before-state.
    /// </summary>
    public class ReplaceDocumentCommand : IUndoableCommand
    {
        private readonly Action<string> _apply;
        private readonly string? _beforeJson;
        private readonly string _afterJson;
        public ReplaceDocumentCommand(Action<string> apply, string? beforeJson, string afterJson)
        { _apply = apply; _beforeJson = beforeJson; _afterJson = afterJson; }
        public void Execute() => _apply(_afterJson);
        public void Undo() { if (_beforeJson is not null) _apply(_beforeJson); }
    }
}
