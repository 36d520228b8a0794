/*
 * Abstract base for PKCS #7 content types. Its static loader streams DER input into a parser that
 * builds either SignedData or EnvelopedData. The loader copies the whole input into an
 * Asn1DecodingStream wrapping a PkcsContentParser, closes both streams, and then reads the
 * parser's Content. Serialization goes through a SafeSerializer created in the constructor and
 * replaced after deserialization. The explicit ISafeSerializable members forward to the abstract
 * LoadFrom and SaveTo.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
    [Serializable]
    public abstract class PkcsBase : ISafeSerializable, IDeserializationCallback
    {
        SafeSerializer _serializer;

        internal abstract void LoadFrom(SafeSerializer serializer);

        internal abstract void SaveTo(SafeSerializer serializer);

        [Browsable(false)]
        [Obsolete("This method has been deprecated and will be removed. Use PkcsBase.LoadSignedOrEnvelopedData instead.", true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static PkcsBase LoadSignedOrEnvelopedDataLegacy(Stream a, ICertificateFinder b, bool i)
        {
            // Forwards unchanged. The Obsolete attribute's error flag makes any call to this
            // method fail to compile.
            return LoadSignedOrEnvelopedData(a, b, i);
        }

        /// <summary>
        /// Parses a PKCS #7.
        /// </summary>
        /// <param name="a">A stream containing content of PKCS #7 file.</param>
        /// <param name="b">Interface for finding certificate corresponding to a signer or recipient.</param>
        /// <param name="i">If set to <b>true</b> errors will be silently skipped.</param>
        /// <returns>Parsed PKCS7.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="a"/> is <b>null</b>.</exception>
        public static PkcsBase LoadSignedOrEnvelopedData(Stream a, ICertificateFinder b, bool i)
        {
            if (a == null)
                throw new ArgumentNullException(nameof(a));

            // The parser keeps the certificate finder and the silent flag and hands them to
            // whichever content object it creates.
            PkcsContentParser context = new PkcsContentParser(b, i);
            Stream loaderStream = new Asn1DecodingStream(context);
            a.CopyTo(loaderStream);
            // Content is set by CreateContent while the decoding stream consumes the input, so it
            // is read only after the stream is closed.
            loaderStream.Close();

            // The caller's stream is closed as well, so it cannot be reused after loading.
            a.Close();
            // Content is null when the content type is neither SignedData nor EnvelopedData.
            return context.Content;
        }

        internal PkcsBase()
        {
            _serializer = new SafeSerializer(this);
        }

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            // Flush returns the serializer this instance keeps once deserialization completes.
            _serializer = _serializer.Flush(this);
        }

        void ISafeSerializable.LoadFrom(SafeSerializer a)
        {
            LoadFrom(a);
        }

        void ISafeSerializable.SaveTo(SafeSerializer a)
        {
            SaveTo(a);
        }

        private class PkcsContentParser : ContentParserBase
        {
            readonly ICertificateFinder certificateFinder;
            readonly bool silent;

            PkcsBase content;

            /// <summary>
            /// Gets parsed signed or envelope data.
            /// </summary>
            public PkcsBase Content
            {
                get { return this.content; }
            }

            public PkcsContentParser(ICertificateFinder a, bool b)
                : base(false)
            {
                this.certificateFinder = a;
                this.silent = b;
            }

            protected override IAsn1Node CreateContent()
            {
                // Dispatches on the content type parsed so far. Any other type returns null and
                // leaves content unset.
                switch (this.afiv.Value)
                {
                    case CtType.SignedData:
                        SignedData sd = new SignedData
                        {
                            CertificateFinder = this.certificateFinder,
                            Silent = this.silent
                        };

                        // SetParser links the new object back to this parser before it is returned
                        // as the node to fill.
                        sd.SetParser(this);

                        this.content = sd;
                        return sd;

                    case CtType.EnvelopedData:
                        EnvelopedData ed = new EnvelopedData();
                        ed.CertificateFinder = this.certificateFinder;
                        ed.Silent = this.silent;
                        ed.SetParser(this);

                        this.content = ed;
                        return ed;
                }

                return null;
            }
        }
    }
}
