/*
 * Checks a received EncryptedExtensions message against the latest ClientHello and ServerHello,
 * then registers the next expected handshake entry and returns it in a HandshakeContext. The steps
 * are chained through Select and Bind2, and each step nests its value in a PairOne so later steps
 * can reach earlier ones: receive the message, look up both hellos, compare extensions, check the
 * early_data rules, then add the entry.
 */
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class EarlyDataValidationStep : HandshakeMessage4 {
    private const string SelectedIdentityNotZeroMessage = "ServerHello PresharedKeyExtension.SelectedIdentity is not 0,but server sends early_data extension.";
    private const string MissingPreSharedKeyMessage = "Server sends EarlyDataIndication extension, but ServerHello does not contain PresharedKeyExtension.";

    public EarlyDataValidationStep(IEntryFactory factory, HandshakeMessage4 previous, IBufferConverter converter) : base(factory, converter, previous, EntryKind.ServerHello) {
    }

    protected override Tls13Result<HandshakeContext> BuildResult(EncryptedExtensionsMessage message) {
        // Last picks the most recent ClientHello and ServerHello, and throws if none of that type
        // has been recorded.
        var hellos = MonadExtensions.Select(
            MonadExtensions.Select(
                ReceiveMessage(message),
                unit => new PairOne<UnitValue, ClientHelloMessage>(unit, MessagesOfType<ClientHelloMessage>().Last())),
            withClientHello => new PairOne<PairOne<UnitValue, ClientHelloMessage>, ServerHelloMessage>(withClientHello, MessagesOfType<ServerHelloMessage>().Last()));

        // hello.LeftValue.RightValue is the ClientHello, whose extensions are compared with those
        // of the EncryptedExtensions message.
        var extensionsChecked = MonadExtensions.Bind2(
            hellos,
            hello => CheckDuplicateExtensions(hello.LeftValue.RightValue.Extensions, message.Extensions),
            (hello, unit) => new PairOne<PairOne<PairOne<UnitValue, ClientHelloMessage>, ServerHelloMessage>, UnitValue>(hello, unit));

        var earlyDataChecked = MonadExtensions.Bind2(
            extensionsChecked,
            checkedHello => ValidateEarlyData(message, checkedHello.LeftValue.RightValue),
            (checkedHello, unit) => new PairOne<PairOne<PairOne<PairOne<UnitValue, ClientHelloMessage>, ServerHelloMessage>, UnitValue>, UnitValue>(checkedHello, unit));

        // validated.LeftValue.LeftValue.RightValue unwraps down to the ServerHello, which decides
        // the next entry.
        var withEntry = MonadExtensions.Select(
            earlyDataChecked,
            validated => new PairOne<PairOne<PairOne<PairOne<PairOne<UnitValue, ClientHelloMessage>, ServerHelloMessage>, UnitValue>, UnitValue>, IStreamEntry>(validated, CreateNextEntry(validated.LeftValue.LeftValue.RightValue)));

        return MonadExtensions.Select(withEntry, bound => new HandshakeContext(bound.RightValue));
    }

    private static Tls13Result<UnitValue> ValidateEarlyData(EncryptedExtensionsMessage encryptedExtensions, ServerHelloMessage serverHello) {
        bool earlyData = encryptedExtensions.HasExtension(ExtensionType.EarlyData);
        if (!earlyData) {
            return UnitValue.Instance;
        }
        // Early data needs a resumed pre-shared key, so early_data without a ServerHello
        // pre_shared_key is an illegal parameter.
        if (!serverHello.HasPreSharedKey) {
            return Tls13Error.IllegalParameter(StringLookup.GetString(64330));
        }
        // Single throws unless the ServerHello carries exactly one pre_shared_key extension.
        PreSharedKeyExtension preSharedKey = serverHello.GetExtensions(ExtensionType.PreSharedKey).Single().GetValue<PreSharedKeyExtension>();
        // Early data is only valid for the first offered identity, so a selected index of 1 fails
        // here.
        if (preSharedKey.SelectedIndex != 0) {
            return Tls13Error.IllegalParameter(StringLookup.GetString(64491));
        }
        return UnitValue.Instance;
    }

    private IStreamEntry CreateNextEntry(ServerHelloMessage serverHello) {
        // A TLS 1.3 handshake with an accepted pre-shared key carries no server certificate, so
        // Finished comes next instead of Certificate.
        return Context.AddEntry(this, AcceptsPreSharedKey(serverHello) ? EntryKind.Finished : EntryKind.Certificate);
    }

    private static bool AcceptsPreSharedKey(ServerHelloMessage serverHello) {
        return serverHello.HasPreSharedKey;
    }
}
