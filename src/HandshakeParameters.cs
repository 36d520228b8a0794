/*
 * Holds the parameters of one handshake record: a status, three byte segments, a message type, an
 * optional resumption flag, an optional record header and flags. Every setter is private, so after
 * construction only Complete changes state, and it changes this same instance rather than a copy.
 * The static constructor builds Default once with status 3, empty segments, message type 23, no
 * resumption value and no header. Because Complete requires message type 22, calling it on Default
 * always throws.
 */
using System;

internal class HandshakeParameters {
  private Option<RecordHeader> messages;
  private int flags;
  private System.Nullable<bool> sessionResumed;
  private bool isComplete;
  private HandshakeStatus status;
  private Segment<byte> firstBytes;
  private AlertLevel messageType;
  private Segment<byte> secondBytes;
  private Segment<byte> thirdBytes;
  private static HandshakeParameters defaultInstance;
  static HandshakeParameters() {
    Default = new HandshakeParameters((HandshakeStatus) 3, Segment<byte>.Empty, Segment<byte>.Empty, Segment<byte>.Empty, (AlertLevel) 23, default(System.Nullable<bool>), Option<RecordHeader>.Empty, 0);
  }

  public HandshakeParameters(HandshakeStatus version, Segment<byte> firstBytes, Segment<byte> secondBytes, Segment<byte> thirdBytes, AlertLevel messageType, System.Nullable<bool> sessionResumed, Option<RecordHeader> messages, int flags = 0) {
    // A status of zero is refused; any other value, including the 3 used by Default, passes.
    if ((int) version == 0) {
      throw new ArgumentNullException(StringLookup.GetString(16862));
    }
    this.Status = version;
    this.FirstBytes = firstBytes;
    this.SecondBytes = secondBytes;
    this.ThirdBytes = thirdBytes;
    this.MessageType = messageType;
    this.SessionResumed = sessionResumed;
    this.Flags = flags;
    // A null option becomes Empty, so Messages is never null after construction; flags are zero
    // when the argument is omitted.
    this.Messages = messages ?? Option<RecordHeader>.Empty;
  }

  public Option<RecordHeader> Messages {
    get {
      return this.messages;
    }

    private set {
      this.messages = value;
    }
  }

  public int Flags {
    get {
      return this.flags;
    }

    private set {
      this.flags = value;
    }
  }

  public System.Nullable<bool> SessionResumed {
    get {
      return this.sessionResumed;
    }

    private set {
      this.sessionResumed = value;
    }
  }

  public bool IsComplete {
    get {
      return this.isComplete;
    }

    private set {
      this.isComplete = value;
    }
  }

  public HandshakeStatus Status {
    get {
      return this.status;
    }

    private set {
      this.status = value;
    }
  }

  public Segment<byte> FirstBytes {
    get {
      return this.firstBytes;
    }

    private set {
      this.firstBytes = value;
    }
  }

  public AlertLevel MessageType {
    get {
      return this.messageType;
    }

    private set {
      this.messageType = value;
    }
  }

  public Segment<byte> SecondBytes {
    get {
      return this.secondBytes;
    }

    private set {
      this.secondBytes = value;
    }
  }

  public Segment<byte> ThirdBytes {
    get {
      return this.thirdBytes;
    }

    private set {
      this.thirdBytes = value;
    }
  }

  public static HandshakeParameters Default {
    get {
      return HandshakeParameters.defaultInstance;
    }

    private set {
      HandshakeParameters.defaultInstance = value;
    }
  }

  /// <summary>
  /// Complete works only for message type 22 and changes this instance, so every holder of the
  /// reference sees IsComplete become true; a second call changes nothing further.
  /// </summary>
  public HandshakeParameters Complete() {
    if (this.MessageType != (AlertLevel) 22) {
      throw new InvalidOperationException();
    }
    this.IsComplete = true;
    return this;
  }

  public override string ToString() {
    return StringUtilities.Format(StringLookup.GetString(53801), this.MessageType, this.ThirdBytes, this.IsComplete, this.Status);
  }
}
