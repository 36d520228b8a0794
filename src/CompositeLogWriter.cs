/// <summary>
/// Fans log output out to a list of writers, forwarding each Write call and Dispose to them in list
/// order and pushing a Level change down to all of them. The constructor fixes the list and starts
/// Level at the lowest level found among the writers.
/// </summary>
internal class CompositeLogWriter : Rebex.ILogWriter, System.IDisposable
{
   private System.Collections.Generic.List<Rebex.ILogWriter> writers;
   private Rebex.LogLevel level;
   
   public Rebex.LogLevel Level
   {
      get
      {
         return this.level ;
      }
      set
      {
         this.level = value;
         foreach (Rebex.ILogWriter writer in this.writers)
         {
            writer.Level = this.level ;
         }
         
      }
      
   }
   
   public CompositeLogWriter(System.Collections.Generic.IEnumerable<Rebex.ILogWriter> writers)
   {
      if ((object) writers == null)
      {
         throw new System.ArgumentNullException(StringLookup.GetString(128283), StringLookup.GetString(128275));
      }
      // The list is copied first, so later changes to the caller's collection do not reach it; the
      // caller's enumerable is then walked a second time by the loop below.
      this.writers = new System.Collections.Generic.List<Rebex.ILogWriter>(writers) ;
      // Level starts at Off and drops to the lowest writer level; with no writers it stays Off. A
      // null writer aborts construction.
      this.level = Rebex.LogLevel.Off;
      foreach (Rebex.ILogWriter writer in writers)
      {
         if (writer == null)
         {
            throw new System.InvalidOperationException(StringLookup.GetString(128306)) ;
         }
         if (writer.Level < this.level)
         {
            this.level = writer.Level ;
         }
         
      }
      
   }
   
   public CompositeLogWriter(params Rebex.ILogWriter[] writers)
   : this((System.Collections.Generic.IEnumerable<Rebex.ILogWriter>) writers)
   {
   }
   
   public void Write(Rebex.LogLevel level, System.Type objectType, int objectId, string area, string message)
   {
      foreach (Rebex.ILogWriter writer in this.writers)
      {
         // An exception thrown by one writer stops delivery to the writers after it.
         writer.Write(level, objectType, objectId, area, message) ;
      }
      
      
   }
   
   public void Write(Rebex.LogLevel level, System.Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
   {
      foreach (Rebex.ILogWriter writer in this.writers)
      {
         writer.Write(level, objectType, objectId, area, message, buffer, offset, length) ;
      }
      
      
   }
   
   public void Dispose()
   {
      foreach (Rebex.ILogWriter writer in this.writers)
      {
         System.IDisposable disposable = writer as System.IDisposable;
         if (disposable != null)
         {
            disposable.Dispose() ;
         }
         
      }
      
      
   }
}
