/// <summary>
/// Extension helpers over arrays: null-checked factories for Segment views (from an offset, over
/// the whole array, or an offset plus count), a resize wrapper, and a search for the first match
/// among several candidate values. IndexOfAny passes the full array length to IndexOfAnyInRange,
/// which does the search with System.Array.IndexOf.
/// </summary>
internal static class ArrayExtensions
{
   public static void Resize<T0>(ref T0[] array, int newSize)
   {
      System.Array.Resize<T0>(ref array, newSize) ;
   }
   
   public static Segment<T0> SliceFrom<T0>(this T0[] array, int offset)
   {
      if (array == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(67024)) ;
      }
      
      return new Segment<T0>(array, offset) ;
   }
   
   public static Segment<T0> AsSlice<T0>(this T0[] array)
   {
      if (array == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(67024)) ;
      }
      
      return new Segment<T0>(array) ;
   }
   
   public static Segment<T0> SliceRange<T0>(this T0[] array, int offset, int count)
   {
      if (array == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(67024)) ;
      }
      
      return new Segment<T0>(array, offset, count) ;
   }
   
   public static int IndexOfAny<T0>(this T0[] array, params T0[] values)
   {
      if (array == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(67024)) ;
      }
      
      return array.IndexOfAnyInRange<T0>(0, array.Length, values) ;
   }
   
   public static int IndexOfAnyInRange<T0>(this T0[] array, int startIndex, int count, params T0[] values)
   {
      if (array == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(67024)) ;
      }
      
      if (values == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(67165)) ;
      }
      
      // An empty candidate list throws instead of returning -1.
      if (values.Length == 0)
      {
         throw new System.ArgumentException(StringLookup.GetString(128461), StringLookup.GetString(67165)) ;
      }
      
      // Candidates are tried in the order given, so the result is the position of the first
      // candidate that occurs anywhere in the range, not the smallest matching position: for array
      // {x, y} and values {y, x} the result is 1. Range checks on startIndex and count are left to
      // System.Array.IndexOf.
      foreach (T0 value in values)
      {
         int index = System.Array.IndexOf<T0>(array, value, startIndex, count) ;
         if (index >= 0)
         {
            int result = index;
            return result;
         }
         
      }
      
      return -1;
   }
}
