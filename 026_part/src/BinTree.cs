/*
 * Builds a full binary tree whose every node holds 1. Each node registers itself in a shared
 * object table when it is made, and serialization goes through shared pack and unpack helpers.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using MCSharp;
using System.Runtime.Serialization;

[Serializable]
public class BinTree : ISerializable {
  public BinTree left;
  public BinTree right;
  public int value;

  public BinTree() {
    mcsharp_initiate();
  }

  public BinTree(SerializationInfo info, StreamingContext context) {
    Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context) {
    Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate() {
    Monitor.Enter(CommExec.Objects);
    int key = CommExec.Objects.Count+1;
    CommExec.Objects.Add(key, this);
    Monitor.Exit(CommExec.Objects);
  }

  public BinTree(int depth) {
    mcsharp_initiate();
    value = 1;
    // Depth 1 or less makes a leaf, so depth 3 yields 1 + 2 + 4 = 7 nodes.
    if (depth <= 1) {
      left = null; right = null;
    }
    else {
      left = new BinTree(depth - 1);
      right = new BinTree(depth - 1);
    }
  }
}
