/*
 * Same signature as AsyncSegmentAction but a distinct delegate type, so the two don't convert
 * implicitly.
 */
using System;
using System.Threading.Tasks;

internal delegate Task<int> AsyncSegmentHandler<T>(ArraySegment<T> segment);
