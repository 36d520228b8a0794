/*
 * Growable list of ints that starts with capacity 16 and copies into a twice-larger array whenever
 * it fills.
 */
using System;

internal class IntList {
	private int[] items;
	private int count;
	
	public int Count {
		get {
			return count;
		}
	}

	public int this[int index] {
		get {
			return items[index];
		}
	}

	public IntList() {
		items = new int[16];
	}

	/// <summary>
	/// Returns the index where the value was stored.
	/// </summary>
	public int Add(int value) {
		if (count == items.Length) {
			int[] larger = new int[count * 2];
			Array.Copy(items, 0, larger, 0, count);
			items = larger;
		}
		items[count] = value;
		return count++;
	}

	public int[] ToArray() {
		int[] result = new int[count];
		Array.Copy(items, 0, result, 0, count);
		return result;
	}
}
