/*
 * Linear history of snapshots in which _idx marks the current entry. An index of -1 means empty
 * and entry 0 is the oldest state, so CanUndo needs an index above 0.
 */
using System.Collections;


public class UndoRedoBuffer
{
    int _idx = -1;
    protected ArrayList _buffer = new ArrayList();

    public bool CanUndo
    {
        get
        {
            return _Idx > 0;
        }
    }
    public bool CanRedo
    {
        get
        {
            return _Idx < _LastIndex;
        }
    }

    public int Count
    {
        get
        {
            return _buffer.Count;
        }
    }

    protected int _LastIndex
    {
        get
        {
            return Count - 1;
        }
    }
    protected int _Idx
    {
        get
        {
            return _idx;
        }
        set
        {
            _idx = value;
        }
    }

    public object Undo()
    {
        _Idx--;
        return _buffer[_Idx];
    }

    public object Redo()
    {
        _Idx++;
        return _buffer[_Idx];
    }

    public void Clear()
    {
        _buffer.Clear();
        _Idx = -1;
    }

    public void Add(object data)
    {
        // Adding after an undo discards the redo tail, e.g. [A,B,C] at index 1 plus D gives
        // [A,B,D] at index 2.
        while (_Idx < _LastIndex)
        {
            _buffer.RemoveAt(_Idx + 1);
        }

        _buffer.Add(data);
        _Idx++;
    }

}
