// The start: plays the host's part for one scene built from the scripts, at about 60 frames a second, until
// Ctrl+C or for the number of seconds given as the one argument. Face packets go to UDP 5052, hand packets to 5053.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using FaceTracking;
using UnityEngine;

// With no argument the limit is infinite, so only Ctrl+C ends the loop. The invariant culture
// makes "2.5" mean two and a half seconds under any locale.
double seconds = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : double.PositiveInfinity;
bool stop = false;
// Setting e.Cancel keeps Ctrl+C from killing the process at once. The loop sees stop at its next
// check and exits normally, so Host.Reset still runs.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };

Transform Place(string name, float x, float y, float z)
{
    var t = new GameObject(name).transform;
    t.position = new Vector3(x, y, z);
    return t;
}

var head = Place("Head", 0f, 0f, -0.5f);
head.gameObject.AddComponent<HeadFaceTracker>();

var camera = new GameObject("Camera");
var projection = camera.AddComponent<OffAxisProjection>();
projection.cam = camera.AddComponent<Camera>();
projection.head = head;
// The corners span a 0.6 by 0.4 rectangle in the z = 0 plane, centred on the origin. The head sits
// 0.5 in front of that centre, on the negative z side.
projection.screenBL = Place("BL", -0.3f, -0.2f, 0f);
projection.screenBR = Place("BR", 0.3f, -0.2f, 0f);
projection.screenTL = Place("TL", -0.3f, 0.2f, 0f);

var receiver = new GameObject("Hands").AddComponent<HandGestureReceiverUDP>();
var avatar = new GameObject("Avatar");
var animator = avatar.AddComponent<Animator>();
avatar.AddComponent<HandGestureAnimator>().targetAnimator = animator;
var dial = new GameObject("Dial").AddComponent<PinchDistanceToExtraObjectRotation>();
dial.handReceiver = receiver;

Console.WriteLine("Listening: face on UDP 5052, hands on UDP 5053.");
var clock = Stopwatch.StartNew();
long frames = 0;
while (!stop && clock.Elapsed.TotalSeconds < seconds)
{
    Host.Frame(1f / 60f);
    frames++;
    if (frames % 60 == 0)
    {
        var p = projection.cam.projectionMatrix;
        Console.WriteLine(FormattableString.Invariant(
            $"head {head.position} m02 {p.m02:F4} m12 {p.m12:F4} right {receiver.rightDetected} grabbing {animator.GetBool("Grabbing")} trigger {animator.lastTrigger ?? "-"} dial {dial.transform.localRotation.eulerAngles.y:F1}"));
    }
    // Frame n is due at n/60 s of real time. For example, after 60 frames with 0.9 s elapsed,
    // ahead is 0.1 and the loop sleeps that long. A late frame gives a negative ahead, so the next
    // frame starts at once to catch up.
    double ahead = frames / 60.0 - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
Host.Reset();
