/*
 * Bit flags for event severity; All combines the three bits (7).
 */
using System;

namespace Galvavio.XF;

[FlagsAttribute]
public enum Severity
{
    Information = 1,
    Warning = 2,
    Error = 4,

    All = Information | Warning | Error
};
