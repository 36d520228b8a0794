/*
 * Derives key, IV or MAC bytes from a password and salt in the PKCS #12 manner. Each output block
 * is the hash, repeated a set number of times, of a diversifier filled with the purpose id
 * followed by the expanded salt and password. The constructors check arguments and pick the hash,
 * then Init encodes the password and InitializeState builds the working input and output buffer.
 * GetBytes draws blocks from ComputeBlock, which also changes the input for the next block, and
 * keeps unused digest bytes for the next call. Reset restarts the sequence from the stored
 * password and salt.
 */
using System;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Cryptography;
internal class Pkcs12KeyDerivation2 : DeriveBytes
{
   /// <summary>
   /// Purpose ids. Init stores the chosen one as the byte that fills the diversifier, so each
   /// purpose yields a different byte stream.
   /// </summary>
   public const int KeyPurposeKey = 1;
   public const int KeyPurposeIv = 2;
   public const int KeyPurposeMac = 3;
   private IHashAlgorithm hash;
   private byte[] saltBytes;
   private int iterationCount;
   private byte[] passwordBytes;
   private int blockSize;
   private byte[] diversifier;
   private byte[] input;
   private byte id;
   private int bufferPosition;
   private int bufferLength;
   private byte[] buffer;
   [System.ObsoleteAttribute( "This constructor has been deprecated. Please use Pkcs12KeyGenerator(HashingAlgorithmId, string, byte[], int, int) instead." , false )]
   [System.ComponentModel.BrowsableAttribute(false)]
   [System.ComponentModel.EditorBrowsableAttribute( System.ComponentModel.EditorBrowsableState.Never )]
   public Pkcs12KeyDerivation2( Type hashType , string password , byte[] salt , int iterations , int keyPurpose )
   {
      if( hashType == null )
      {
         throw new ArgumentNullException( StringLookup.GetString( 83903 ) );
      }
      // The type must derive from HashAlgorithm so the cast after Activator.CreateInstance
      // succeeds; it also needs a public parameterless constructor.
      if( ( hashType.IsSubclassOf( typeof(HashAlgorithm) ) ) == false )
      {
         throw new CryptographicException( StringLookup.GetString( 79223 ) );
      }
      if( password == null )
      {
         throw new ArgumentNullException( StringLookup.GetString( 25626 ) );
      }
      if( salt == null )
      {
         throw new ArgumentNullException( StringLookup.GetString( 76597 ) );
      }
      hash = HashComputer2.WrapHashTransform( (HashAlgorithm) System.Activator.CreateInstance( hashType ) );
      Init( password , salt , iterations , keyPurpose );
   }
   public Pkcs12KeyDerivation2( HashingAlgorithmId hashAlgorithm , string password , byte[] salt , int iterations , int keyPurpose )
   {
      hash = new HashComputer2( hashAlgorithm ).CreateHashTransform();
      if( password == null )
      {
         throw new ArgumentNullException( StringLookup.GetString( 25626 ) );
      }
      if( salt == null )
      {
         throw new ArgumentNullException( StringLookup.GetString( 76597 ) );
      }
      Init( password , salt , iterations , keyPurpose );
   }
   private void Init( string password , byte[] salt , int iterations , int keyPurpose )
   {
      // Fixed at 64 bytes whatever the hash. It sets the diversifier length and the unit used to
      // expand salt and password.
      blockSize = 64;
      id = (byte) keyPurpose;
      // The password is encoded as big-endian UTF-16 after a looked-up string is appended to it.
      passwordBytes = System.Text.Encoding.BigEndianUnicode.GetBytes( password + StringLookup.GetString( 84470 ) );
      saltBytes = salt;
      iterationCount = iterations;
      InitializeState();
   }
   private void InitializeState()
   {
      diversifier = new byte[blockSize];
      for( int index = 0 ; index < diversifier.Length ; index++ )
      {
         diversifier[index] = id;
      }
      // Input is the expanded salt followed by the expanded password; an empty salt or password
      // contributes no bytes.
      byte[] expandedSalt = Expand( saltBytes );
      byte[] expandedPassword = Expand( passwordBytes );
      input = new byte[expandedSalt.Length + expandedPassword.Length];
      expandedSalt.CopyTo( input , 0 );
      expandedPassword.CopyTo( input , expandedSalt.Length );
      // The old buffer may still hold unread derived bytes, so it is zeroed before it is replaced.
      if( buffer != null )
      {
         System.Array.Clear( buffer , 0 , buffer.Length );
      }
      buffer = new byte[diversifier.Length + input.Length];
      bufferPosition = 0;
      bufferLength = 0;
   }
   private byte[] Expand( byte[] data )
   {
      byte[] result;
      if( ( ( data == null ) || ( data.Length == 0 ) ) )
      {
         return new byte[0];
      }
      else
      {
         // Rounds the length up to a multiple of blockSize: with 64, a length of 20 gives 64, 64
         // gives 64 and 65 gives 128.
         result = new byte[blockSize + blockSize * ( ( data.Length - 1 ) / blockSize )];
      }
      // Repeats data to fill the result and cuts the last copy short: 20 bytes are copied at
      // offsets 0, 20 and 40, then 4 bytes at 60.
      for( int offset = 0 ; offset < result.Length ; offset += data.Length )
      {
         System.Array.Copy( data , 0 , result , offset , System.Math.Min( data.Length , result.Length - offset ) );
      }
      return result;
   }
   private void AddBlock( byte[] target , int offset , byte[] addend )
   {
      // Adds addend plus one into the addend.Length bytes of target starting at offset, treating
      // both as big-endian numbers; the carry out of the first byte is dropped. For example, last
      // bytes 0xFF and 0x00 plus one give 0x00 and carry 1 into the byte before.
      int index = addend.Length - 1;
      int carry = addend[index] + target[offset + index] + 1;
      target[offset + index] = (byte) (carry & 255);
      while( index > 0 )
      {
         index--;
         carry >>= 8;
         carry += addend[index] + target[offset + index];
         target[offset + index] = (byte) (carry & 255);
      }
   }
   private byte[] ComputeBlock()
   {
      byte[] block = new byte[diversifier.Length + input.Length];
      diversifier.CopyTo( block , 0 );
      input.CopyTo( block , diversifier.Length );
      // Each round hashes the previous result, so the first round covers diversifier plus input
      // and later rounds only the digest. Reset clears the hash between rounds.
      for( int round = 0 ; round < iterationCount ; round++ )
      {
         hash.HashCore2( block , 0 , block.Length );
         block = hash.HashFinal2();
         hash.Reset();
      }
      // The digest is expanded to one block and added, plus one, to every blockSize chunk of
      // input, so the next call hashes different input.
      byte[] expanded = Expand( block );
      for( int offset = 0 ; offset < input.Length ; offset += blockSize )
      {
         AddBlock( input , offset , expanded );
      }
      return block;
   }
   public override void Reset()
   {
      InitializeState();
   }
   public override byte[] GetBytes( int cb )
   {
      if( ( cb <= 0 ) )
      {
         throw new ArgumentOutOfRangeException( StringLookup.GetString( 78861 ) );
      }
      byte[] result = new byte[cb];
      int remaining;
      int copied = 0;
      int buffered = bufferLength - bufferPosition;
      if( ( buffered > 0 ) )
      {
         // A request smaller than the buffered bytes is served from the buffer alone. An equal
         // request empties the buffer, and the loop below does not run.
         if( ( cb < buffered ) )
         {
            System.Array.Copy( buffer , bufferPosition , result , 0 , cb );
            bufferPosition += cb;
            return result;
         }
         System.Array.Copy( buffer , bufferPosition , result , 0 , buffered );
         copied += buffered;
         bufferPosition = 0;
         bufferLength = 0;
      }
      while( ( copied < cb ) )
      {
         byte[] block = ComputeBlock();
         remaining = cb - copied;
         // Each block supplies one full digest; any unused tail of the last block is kept in buffer
         // for the next call.
         if( ( remaining > block.Length ) )
         {
            System.Array.Copy( block , 0 , result , copied , block.Length );
            copied += block.Length;
         }
         else
         {
            System.Array.Copy( block , 0 , result , copied , remaining );
            copied += remaining;
            // bufferPosition and bufferLength are both zero here, so the tail lands at the start
            // of the buffer. For example, with a 20-byte digest and cb 30, the first block gives
            // 20 bytes, the second gives 10, and 10 stay buffered.
            System.Array.Copy( block , remaining , buffer , bufferPosition , block.Length - remaining );
            bufferLength = bufferLength + block.Length - remaining;
            return result;
         }
      }
      return result;
   }
}
