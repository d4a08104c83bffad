/*
 * Enumerates the five comparison modes named for narrowing a follow-up scan.
 */
using System;
using System.Buffers;

namespace SroRemote.Memory;

public enum NextScanMode { Equal, Changed, Unchanged, Increased, Decreased }
