/*
 * Declares an interface that appends a value's text to a StringBuilder through a printer callback.
 */
using System;
using System.Text;

namespace ImTools
{
    public interface IPrintable
    {
        StringBuilder Print(StringBuilder s, Func<StringBuilder, Object, StringBuilder> printer);
    }
}
