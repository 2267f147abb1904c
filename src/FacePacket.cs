/*
 * Serializable data holder with a flag and two float arrays, and no behavior.
 */
using System;

[Serializable]
public class FacePacket
{
    public bool hasFace;
    public float[] pos;
    public float[] m44;
}
