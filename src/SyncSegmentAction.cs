/*
 * Synchronous counterpart of AsyncSegmentAction: it returns the int directly instead of in a Task.
 */
using System;

internal delegate int SyncSegmentAction<T>(ArraySegment<T> segment);
