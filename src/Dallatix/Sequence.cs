/*
 * Builds a stream of TX and RX commands by appending into itself: the object is the List<byte>
 * that its own ByteListWriter fills, so commands are recorded in the order the methods are called.
 * Each command is a one-byte opcode followed by little-endian arguments. Frequency and power are
 * fixed at construction and are emitted only by Tune. The timed TX methods convert microseconds to
 * sample counts at that frequency, while the other variants take counts directly.
 */
using System.Collections.Generic;

namespace Dallatix
{
    public class Sequence : List<byte>
    {
        const byte LFSEQCMD_END       = 0;
        const byte LFSEQCMD_TUNE      = 1;
        const byte LFSEQCMD_TXBEGIN   = 2;
        const byte LFSEQCMD_TXOFF     = 3;
        const byte LFSEQCMD_TXON      = 4;
        const byte LFSEQCMD_TXKEEPOFF = 5;
        const byte LFSEQCMD_TXKEEPON  = 6;
        const byte LFSEQCMD_TXSAMPLES = 7;
        const byte LFSEQCMD_RXBEGIN   = 8;
        const byte LFSEQCMD_RXSKIP    = 9;
        const byte LFSEQCMD_RXSAMPLES = 10;

        /// <summary>
        /// Writes into this very list, so the contents of the Sequence are the encoded commands.
        /// </summary>
        ByteListWriter Writer;
        int            Frequency;
        int            Power;

        public Sequence(int Frequency, int Power)
        {
            Writer = new ByteListWriter(this);
            this.Frequency = Frequency;
            this.Power = Power;
        }

        public void End()
        {
            Writer.WriteByte(LFSEQCMD_END);
        }

        public void Tune()
        {
            Writer.WriteByte(LFSEQCMD_TUNE    );
            Writer.WriteInt (Frequency        );
            // Power is written as a single byte, so only its low 8 bits are kept, while Frequency
            // takes four bytes.
            Writer.WriteByte(Power            );
        }

        public void TXBegin()
        {
            Writer.WriteByte(LFSEQCMD_TXBEGIN);
        }
        public void TXSamplesOff(int  SampleCount)
        {
            Writer.WriteByte (LFSEQCMD_TXOFF);
            Writer.WriteShort(SampleCount   );
        }
        public void TXSamplesOn (int SampleCount)
        {
            Writer.WriteByte (LFSEQCMD_TXON );
            Writer.WriteShort(SampleCount   );
        }
        public void TXTimeOff(int MicroSeconds)
        {
            Writer.WriteByte (LFSEQCMD_TXOFF                 );
            // The count is Frequency * MicroSeconds / 1000000. It is computed in long so the
            // product cannot overflow int, and the fraction is truncated: Frequency 125000 with
            // 100 gives 12. WriteShort keeps only the low 16 bits.
            Writer.WriteShort((int)((long)Frequency * MicroSeconds / 1000000));
        }
        public void TXTimeOn (int MicroSeconds)
        {
            Writer.WriteByte (LFSEQCMD_TXON                  );
            Writer.WriteShort((int)((long)Frequency * MicroSeconds / 1000000));
        }
        public void TXKeepOff()
        {
            Writer.WriteByte(LFSEQCMD_TXKEEPOFF);
        }
        public void TXKeepOn()
        {
            Writer.WriteByte(LFSEQCMD_TXKEEPON);
        }
        public void TXSamples(BitArray ba)
        {
            Writer.WriteByte (LFSEQCMD_TXSAMPLES);
            // The count written here is in bits, and the sample bytes follow it.
            Writer.WriteShort(ba.BitCount        );
            Writer.WriteBytes(ba                 );
        }

        public void RXBegin()
        {
            Writer.WriteByte(LFSEQCMD_RXBEGIN);
        }
        public void RXSkip(int SampleCount)
        {
            Writer.WriteByte (LFSEQCMD_RXSKIP);
            Writer.WriteShort(SampleCount    );
        }
        public void RXSamples(int PostProcess, int Multiplicator, int SampleCount)
        {
            Writer.WriteByte (LFSEQCMD_RXSAMPLES );
            Writer.WriteByte (PostProcess        );
            Writer.WriteByte (Multiplicator      );
            Writer.WriteShort(SampleCount        );
        }
    }
}
