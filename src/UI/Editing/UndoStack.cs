using System.Collections.Generic;
using WelsaNo.Core;

namespace WelsaNo.UI.Editing;

/// <summary>
/// Linear undo history of editor states, trimmed from the oldest end when rasters exceed the memory
/// budget.
/// </summary>
public sealed class UndoStack
{
    private readonly List<EditorState> _states = new();
    private int _index = -1;
    private const long RasterBudget = 200L * 1024 * 1024;

    public bool CanUndo => _index > 0;
    public bool CanRedo => _index >= 0 && _index < _states.Count - 1;

    /// <summary>True once anything beyond the opening state has happened.</summary>
    public bool HasEdits => _index > 0 || _states.Count > 1;

    /// <summary>
    /// Throws when the stack is empty, after Clear or before the first Reset.
    /// </summary>
    public EditorState Current => _states[_index];

    public void Reset(EditorState initial)
    {
        _states.Clear();
        _states.Add(initial);
        _index = 0;
    }

    public void Push(EditorState state)
    {
        // A new edit after undo discards the redo branch.
        if (_index < _states.Count - 1) _states.RemoveRange(_index + 1, _states.Count - 1 - _index);
        _states.Add(state);
        _index = _states.Count - 1;
        Trim();
    }

    public EditorState? Undo()
    {
        if (!CanUndo) return null;
        return _states[--_index];
    }

    public EditorState? Redo()
    {
        if (!CanRedo) return null;
        return _states[++_index];
    }

    public void Clear()
    {
        _states.Clear();
        _index = -1;
    }

    private void Trim()
    {
        // At least two states are always kept, so one undo stays possible even when over budget.
        while (_states.Count > 2 && TotalRasterBytes() > RasterBudget)
        {
            _states.RemoveAt(0);
            // Keeps the index pointing at the same state after the front entry is removed.
            _index--;
        }
    }

    private long TotalRasterBytes()
    {
        // States sharing one raster object count it once, so unchanged rasters don't use up the
        // budget.
        var seen = new HashSet<object>();
        long total = 0;
        foreach (var s in _states)
            if (seen.Add(s.Raster)) total += s.RasterBytes;
        return total;
    }
}
