using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// One scene, one clock and fixed UDP ports: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from an empty scene and plays the host's part.</summary>
public abstract class SceneTest : IDisposable
{
    protected const float Dt = 1f / 60f;
    protected readonly List<string> errors = new List<string>();

    protected SceneTest()
    {
        Host.Reset();
        Application.logMessageReceived += (message, _, type) =>
        {
            if (type != LogType.Log && type != LogType.Warning) errors.Add(message);
        };
    }

    public void Dispose() => Host.Reset();

    /// <summary>Adds a component with its serialized fields set before Awake, as a scene file would.</summary>
    protected static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        bool active = go.activeSelf;
        go.SetActive(false);
        var component = go.AddComponent<T>();
        foreach (var (field, value) in fields) Host.Set(component, field, value);
        go.SetActive(active);
        return component;
    }

    protected static T Add<T>(string name, params (string field, object value)[] fields) where T : Component =>
        Add<T>(new GameObject(name), fields);

    protected static void Frames(int count, float dt = Dt)
    {
        for (int i = 0; i < count; i++) Host.Frame(dt);
    }

    /// <summary>Runs frames until the condition holds, for what arrives on another thread.</summary>
    protected static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < 3000, "timed out");
            Thread.Sleep(2);
            Host.Frame(Dt);
        }
    }

    protected static void Send(int port, string json)
    {
        using var udp = new UdpClient();
        var bytes = Encoding.UTF8.GetBytes(json);
        udp.Send(bytes, bytes.Length, "127.0.0.1", port);
    }

    /// <summary>Sends a datagram and runs frames until the receiver's thread has taken it and an Update has read it.</summary>
    protected static void Deliver(Component receiver, int port, string json)
    {
        var latest = receiver.GetType().GetField("latest", BindingFlags.Instance | BindingFlags.NonPublic);
        var before = latest.GetValue(receiver);
        Send(port, json);
        Until(() => latest.GetValue(receiver) != before);
        Frames(1);
    }

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected:F4}, got {actual:F4}");
}
