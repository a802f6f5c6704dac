/*
 * Keeps serialized project snapshots as an undo/redo list with a cursor, and remembers the last
 * saved snapshot so that IsDirty is a plain string comparison. Record ignores a repeat of the
 * current snapshot, drops any redo branch, appends, and evicts the oldest entry once the capacity
 * is exceeded. Undo and Redo only move the cursor and return the snapshot now current.
 */
using System;
using System.Collections.Generic;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>Bounded undo/redo stack with an explicit unsaved-change anchor.</summary>
    public sealed class ProjectHistory
    {
        private readonly int _capacity;
        private readonly List<string> _states = new List<string>();
        /// <summary>
        /// -1 means no snapshot has been recorded yet.
        /// </summary>
        private int _index = -1;
        private string _saved;

        public ProjectHistory(int capacity = 100)
        {
            if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
        }

        public bool CanUndo => _index > 0;
        public bool CanRedo => _index >= 0 && _index < _states.Count - 1;
        public string Current => _index >= 0 ? _states[_index] : null;
        /// <summary>
        /// After Reset with saved false, _saved is null, so the history counts as dirty.
        /// </summary>
        public bool IsDirty => Current != _saved;

        public void Reset(string snapshot, bool saved)
        {
            _states.Clear();
            _states.Add(snapshot);
            _index = 0;
            _saved = saved ? snapshot : null;
        }

        public void Record(string snapshot)
        {
            if (snapshot == Current) return;
            if (_index < 0) { Reset(snapshot, false); return; }
            // Recording after an undo discards every state ahead of the cursor.
            _states.RemoveRange(_index + 1, _states.Count - _index - 1);
            _states.Add(snapshot);
            _index++;
            // With capacity 100, the 101st state removes the oldest one and the cursor stays at
            // index 99.
            if (_states.Count > _capacity) { _states.RemoveAt(0); _index--; }
        }

        public string Undo()
        {
            if (CanUndo) _index--;
            return Current;
        }

        public string Redo()
        {
            if (CanRedo) _index++;
            return Current;
        }

        public void MarkSaved() => _saved = Current;
    }
}
