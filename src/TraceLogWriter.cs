/// <summary>
/// Log writer that sends text to System.Diagnostics.Trace, at Info level unless another level is
/// given.
/// </summary>
internal class TraceLogWriter : LogWriterBase
{
   private bool disposed;
   
   public TraceLogWriter()
   : this(Rebex.LogLevel.Info)
   {
   }
   
   public TraceLogWriter(Rebex.LogLevel level)
   {
      this.Level = level;
   }
   
   protected override bool IsDisposed
   {
      get
      {
         return this.disposed ;
      }
      
   }
   
   protected override void Dispose(bool disposing)
   {
      bool isDisposed = this.IsDisposed;
      // The break makes this loop run at most once; a repeated Dispose does nothing, so Trace is
      // flushed and the base disposed only once.
      while (!isDisposed)
      {
         System.Diagnostics.Trace.Flush() ;
         base.Dispose(disposing) ;
         this.disposed = true;
         break;
      }
      
   }
   
   protected override void WriteRaw(string text)
   {
      if (this.IsDisposed)
      {
         throw new System.ObjectDisposedException(this.GetType().Name) ;
      }
      
      System.Diagnostics.Trace.Write(text) ;
   }
}
