/// <summary>
/// Maps a Mask value to a Feature value. An exact table match, including two multi-bit masks and
/// int.MaxValue, is returned directly; any other mask is split into single bits, and their table
/// results are OR-ed together.
/// </summary>
internal static class FlagMapper
	{
		private static Feature MapSingle(Mask src)
		{
			switch (src)
			{
			case (Mask)1:
				return (Feature)65537;
			case (Mask)2:
				return (Feature)131073;
			case (Mask)4:
				return (Feature)513;
			case (Mask)8:
				return (Feature)145;
			case (Mask)16:
				return (Feature)1153;
			case (Mask)32:
				return (Feature)524421;
			case (Mask)64:
				return (Feature)2531;
			case (Mask)128:
				return (Feature)28801;
			case (Mask)256:
				return (Feature)262273;
			case (Mask)512:
				return (Feature)1048705;
			case (Mask)1024:
				return (Feature)33554561;
			case (Mask)15728816:
				return (Feature)554117;
			case (Mask)251658296:
				return (Feature)525469;
			case (Mask)int.MaxValue:
				return (Feature)int.MaxValue;
			default:
				return (Feature)0;
			}
		}

		public static Feature MapFlags(Mask levels)
		{
			Feature feature = FlagMapper.MapSingle(levels);
			// Zero means there was no exact match, so each set bit from 1 to 2^30 is looked up on
			// its own. Levels 3 gives 65537 | 131073 = 196609.
			if (feature == 0)
			{
				for (int i = 1; i > 0 && i <= 1073741824; i <<= 1)
				{
					if ((int)(i & (int)levels) == i)
					{
						feature |= FlagMapper.MapSingle((Mask)i);
					}
				}
			}
			return feature;
		}
	}
