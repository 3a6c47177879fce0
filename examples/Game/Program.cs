// Plays a short game on the library, with the engine stand-in from stubs/ taking the engine's part.
using System;
using IxvaRia.XLog;
using UnityEngine;

Logger.Initialize(savePath: args.Length > 0 ? args[0] : null,
    onCreateXlog: path => Console.WriteLine($"log file: {path}"));
Logger.ListenUnityDebug(true);

Logger.LogI("game started");
Logger.LogD("player spawned at (0, 0)");
Logger.Log(LogLevel.Warning, "health low: 12");
Logger.LogE("enemy lost its target");
Debug.LogWarning("frame took 40 ms");

Engine.RunFrame();
Application.Quit();
