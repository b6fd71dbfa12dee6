using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallatix {
  public class Block {

    public uint StartAddress;
    public List<uint> Data;

    public Block(uint StartAddress) {
      this.StartAddress = StartAddress;
      this.Data = new List<uint>();
    }

    /// <summary>
    /// In version 3 files each word always uses 4 bytes, whatever BytesPerWord the caller passes.
    /// </summary>
    public Block(BinReader br, int BytesPerWord) {
      Load(br, BytesPerWord);
    }

    /// <summary>
    /// Layout is 32-bit start address, 32-bit word count, then each word little-endian in
    /// BytesPerWord bytes. A width of 1 gives 0x12 from one byte 12.
    /// </summary>
    public void Load(BinReader br, int BytesPerWord) {
      StartAddress = br.Read32();                   // starting address
      int Count = (int)br.Read32();                 // number of data
      if (br.Version == BinReader.BinFileVersion3)
        BytesPerWord = 4;
      Data = new List<uint>();
      for (int i = 0; i < Count; i++) {
        uint Value = 0;
        int Shift = 0;
        for (int b = 0; b < BytesPerWord; b++) {
          Value += (br.Read8() << Shift);
          Shift += 8;
        }
        Data.Add(Value);
      }
    }

    /// <summary>
    /// Must mirror Load exactly, including forcing 4 bytes per word for version 3.
    /// </summary>
    public void Save(BinWriter bw, int BytesPerWord) {
      bw.Write32(StartAddress);
      bw.Write32((uint)Data.Count);
      if (bw.Version == BinWriter.BinFileVersion3)
        BytesPerWord = 4;
      for (int i = 0; i < Data.Count; i++) {
        uint Val = Data[i];
        for (int j = 0; j < BytesPerWord; j++) {
          bw.Write8(Val);
          Val >>= 8;
        }
      }
    }
  }
}
