/*
 * Keeps an ordered list of distinct references whose front element is the current one. Setting
 * Current or calling MoveFirst or MoveLast moves an item that is already present instead of adding
 * a second copy. Next and Prev rotate the list one step either way.
 */
using System.Collections.Generic;

// Stack에 넣었을 때, 쌓이지 않고 덮어짐

public class DontOverlapStack<T> where T : class
{
    List<T> data = new List<T>();

    public T Current
    {
        get
        {
            // An empty list yields null here rather than throwing.
            return data.Count == 0 ? null : data[0];
        }
        set
        {
            if (data.Contains(value))
            {
                data.Remove(value);
            }
            data.Insert(0, value);
        }
    }

    // 현재 것에서 Next를 실행하면 다음 현재 것이 0번에 있게 되고
    // 현재 것은 last로 보내고
    public bool Next()
    {
        // With zero or one item there is nothing to rotate, so it returns false; otherwise [A,B,C]
        // becomes [B,C,A].
        if (data.Count > 1)
        {
            T current = data[0];
            data.Remove(current);
            data.Add(current);
            return true;
        }
        return false;
    }

    public bool Prev()
    {
        if (data.Count > 1)
        {
            // This is the reverse of Next: [A,B,C] becomes [C,A,B].
            T last = data[data.Count - 1];
            data.Remove(last);
            data.Insert(0, last);
            return true;
        }
        return false;
    }

    public bool RemoveCurrent()
    {
        return data.Remove(Current);
    }

    public void MoveFirst(T target)
    {
        if (data.Contains(target))
        {
            data.Remove(target);
        }
        data.Insert(0, target);
    }

    public void MoveLast(T target)
    {
        if (data.Contains(target))
        {
            data.Remove(target);
        }
        data.Add(target);
    }

    public void Remove(T target)
    {
        data.Remove(target);
    }

}
