/*
 * Computes a Poly1305 16-byte tag from a 32-byte key. The first 16 key bytes, masked by ClampMask,
 * become r, and the last 16 become s. HashCore gathers input into 16-byte blocks. ProcessBlock
 * adds each padded block to the accumulator, multiplies it by r and reduces it modulo Prime.
 * FinishTag processes any partial block and adds s once; after that the accumulator bytes are the
 * tag, and HashCore refuses input until Reset. HashCore2, HashFinal2 and Reset expose the same
 * engine through IHashAlgorithm.
 */
using System;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Cryptography;
internal class Poly1305Algorithm : KeyedHashAlgorithm , IHashAlgorithm , System.IDisposable
{
   public const int Poly1305KeySize = 32;
   private const int HashBits = 128;
   public const int BlockLength = 16;
   public const int TagLength = 16;
   private readonly uint[] r;
   private readonly uint[] s;
   /// <summary>
   /// Set once s has been added. It stops FinishTag from adding s twice, and it makes HashCore and
   /// HashFinal throw until Reset.
   /// </summary>
   private bool finalized = false;
   private readonly byte[] pending = new byte[BlockLength];
   private int pendingLength = 0;
   public Poly1305Algorithm( byte[] key )
   {
      if( key == null )
      {
         throw new ArgumentNullException( StringLookup.GetString( 23397 ) );
      }
      if( key.Length != Poly1305KeySize )
      {
         throw new ArgumentException( StringLookup.GetString( 79745 ) + Poly1305KeySize + StringLookup.GetString( 79794 ) , StringLookup.GetString( 23397 ) );
      }
      // Only r is masked; s is added unchanged in FinishTag.
      r = NatCodec.BytesToWords( key , 0 , 16 );
      NatBitwise.AndInPlace( r , ClampMask );
      s = NatCodec.BytesToWords( key , 16 , 16 );
      Reset();
      HashSizeValue = HashBits;
   }
   /// <summary>
   /// Scratch arrays reused for each block. The block and accumulator arrays hold five words;
   /// product holds nine, enough for four-word r times the five-word accumulator.
   /// </summary>
   private readonly uint[] blockWords = new uint[5];
   private readonly uint[] accumulator = new uint[5];
   private readonly uint[] product = new uint[9];
   private static readonly uint[] Prime = new uint[] {
         4294967291U ,
         4294967295U ,
         4294967295U ,
         4294967295U ,
         3U
      };
   private static readonly uint[] ClampMask = new uint[] {
         268435455U ,
         268435452U ,
         268435452U ,
         268435452U
      };
   /// <summary>
   /// These properties return the live arrays, so changes made through them alter the MAC state.
   /// </summary>
   public uint[] Accumulator
   {
      get
      {
         return accumulator;
      }
   }
   public uint[] ClampedR
   {
      get
      {
         return r;
      }
   }
   public uint[] SValue
   {
      get
      {
         return s;
      }
   }
   public override int InputBlockSize
   {
      get
      {
         return BlockLength;
      }
   }
   /// <summary>
   /// Can be called repeatedly: after the first call FinishTag does nothing, so the same tag is
   /// returned.
   /// </summary>
   public byte[] HashFinal2()
   {
      byte[] tag = new byte[TagLength];
      WriteTag( tag , 0 );
      return tag;
   }
   /// <summary>
   /// Left empty, so state is cleared only through Reset.
   /// </summary>
   public override void Initialize()
   {
   }
   public void HashCore2( byte[] data , int offset , int count )
   {
      HashCore( data , offset , count );
   }
   public void Reset()
   {
      System.Array.Clear( accumulator , 0 , accumulator.Length );
      pendingLength = 0;
      finalized = false;
   }
   private void FinishTag()
   {
      if( finalized == false )
      {
         if( pendingLength > 0 )
         {
            ProcessBlock( pending , 0 , pendingLength );
            pendingLength = 0;
         }
         NatAdder.AddInto( accumulator , s );
         finalized = true;
      }
   }
   private void ProcessBlock( byte[] data , int offset , int length )
   {
      System.Array.Clear( blockWords , 0 , blockWords.Length );
      NatCodec.FillWordsFromBytes( data , offset , length , blockWords );
      // Sets bit length*8, counted from word 0, as the padding bit. A full 16-byte block sets bit
      // 0 of word 4; a 5-byte tail sets bit 8 of word 1.
      int wordCount = length * 8 / 32 + 1;
      blockWords[wordCount - 1] |= 1U << ( length * 8 % 32 );
      NatAdder.AddInto( accumulator , blockWords );
      System.Array.Clear( product , 0 , product.Length );
      NatMultiplier.Multiply( r , accumulator , product );
      int productLength = product.Length;
      // Drops high zero words so that productLength is the used length passed to the divider.
      while( ( product[productLength - 1] == 0 ) )
      {
         productLength--;
      }
      int quotientLength;
      // Only the remainder is kept, since no quotient array is passed. The first productLength
      // words of product become the accumulator, and its higher words are cleared.
      NatDivider.Divide( product , ref productLength , Prime , Prime.Length , null , out quotientLength );
      System.Array.Copy( product , accumulator , productLength );
      System.Array.Clear( accumulator , productLength , accumulator.Length - productLength );
   }
   public void WriteTag( byte[] output , int offset )
   {
      FinishTag();
      NatCodec.CopyWordsToBytes( accumulator , output , offset , TagLength );
   }
   protected override void HashCore( byte[] array , int offset , int count )
   {
      if( finalized )
      {
         throw new InvalidOperationException( StringLookup.GetString( 79787 ) );
      }
      for( int position = offset ;
      ( position < ( offset + count ) ) ;
      position++ )
      {
         // Bytes wait in pending until 16 have gathered, so only full blocks are processed here; a
         // partial tail waits for more input or for FinishTag.
         pending[pendingLength++] = array[position];
         if( pendingLength == InputBlockSize )
         {
            ProcessBlock( pending , 0 , InputBlockSize );
            pendingLength = 0;
         }
      }
   }
   /// <summary>
   /// Rejects a second finalization. Otherwise FinishTag completes the tag and HashFinal2 reads it,
   /// and the FinishTag call inside HashFinal2 does nothing.
   /// </summary>
   protected override byte[] HashFinal()
   {
      if( finalized )
      {
         throw new InvalidOperationException( StringLookup.GetString( 79787 ) );
      }
      FinishTag();
      return HashFinal2();
   }
}
