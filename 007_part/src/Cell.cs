/*
 * Holds a row and column pair; the fields stay public so callers can overwrite them in place.
 */
using System;
using MCSharp;

[Serializable]
[Mobile()]
public class Cell
{ 
    public int row, col;
    public Cell(int r, int c)
    {
        row = r;
        col = c;
    }
}
