/*
 * Same signature as SyncSegmentAction but a separate delegate type that doesn't convert
 * implicitly.
 */
using System;

internal delegate int SyncSegmentHandler<T>(ArraySegment<T> segment);
