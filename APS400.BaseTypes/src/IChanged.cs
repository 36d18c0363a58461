/*
 * Shared dirty flag and change notification for configuration classes.
 */
using System;

namespace APS400.BaseTypes
{
    public interface IChanged
    {
        bool Changed { get; set; }
        event EventHandler OnChanged;
    }
}
