using System;
using System.Runtime.Remoting.Messaging;
using MCSharp;

/// <summary>
/// Links two adjacent row blocks: comms[k] sits between worker k (above) and worker k+1 (below).
/// </summary>
[Serializable]
[Mobile()]
public class Communicator
{
    public channel toUp;
    public handler fromDown;
    public channel toDown;
    public handler fromUp;
}
