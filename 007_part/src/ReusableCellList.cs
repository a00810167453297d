/*
 * Holds a list of Cell objects that survive Clear, so later adds overwrite old cells instead of
 * allocating new ones.
 */
using System;
using System.Collections;
using MCSharp;

[Serializable]
[Mobile()]
public class ReusableCellList
{

    private ArrayList list;
    private int size;
    private int count;
    
    public ReusableCellList(int n)
    {
        list = new ArrayList(n);
        size = 0;
        count = 0;
    }

    public int Count
    {
        get
        {
            return count;
        }
    }

    public void AddCell(int row, int col)
    {
        // size counts the Cell objects created and count those in use, and count never exceeds
        // size; after Clear, adds reuse the cells from index 0.
        if (count == size) // full
        {
            list.Add(new Cell(row, col));
            size++;
        }
        else
        {
            Cell c = (Cell) list[count];
            c.row = row;
            c.col = col;
        }
        count++;
    }
    
    public void Clear()
    {
        count = 0;
    }

    public Cell GetByIndex(int i)
    {
        return (Cell)list[i];
    }
}
