/*
 * Counts scripts in progress with atomic updates. IsBusy stays true while Enter calls outnumber
 * Exit calls, so every Enter needs a matching Exit.
 */
using System.Threading;

namespace Backend.Engine.Platform.FunctionFdc;

internal static class NetworkApplyState
{
    private static int _activeScriptCount;

    public static bool IsBusy => Volatile.Read(ref _activeScriptCount) > 0;

    public static void Enter()
    {
        Interlocked.Increment(ref _activeScriptCount);
    }

    public static void Exit()
    {
        Interlocked.Decrement(ref _activeScriptCount);
    }
}
