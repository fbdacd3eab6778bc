/*
 * Holds one tracked device's state and is copied by value, as a struct.
 */
using UnityEngine;

/// <summary>一台设备的状态，字段顺序与包里一致：标志位、位置、朝向、扳机、触控板。</summary>
public struct BridgeDevice
{
    public uint flags;
    public Vector3 position;
    public Quaternion rotation;
    public float trigger;
    public Vector2 trackpad;
}
