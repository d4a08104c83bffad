using System;
using System.Buffers;

namespace SroRemote.Memory;

public enum NextScanMode { Exact, Changed, Unchanged, Increased, Decreased }
