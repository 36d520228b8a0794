/*
 * Asynchronous callback over an array segment that yields an int through a Task.
 */
using System;
using System.Threading.Tasks;

internal delegate Task<int> AsyncSegmentAction<T>(ArraySegment<T> segment);
