/*
 * Static sample methods that log or combine their arguments and return fixed or derived values,
 * plus a coroutine that logs before and after waiting a given time.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;

public class RsSample
{
    public RsSample()
    {
    }

    public static bool SomeMethod01()
    {
        UnityEngine.Debug.Log("RsSample.SomeMethod01(): ");
        return true;
    }

    public static bool SomeMethod02(int iValue, string sValue, PointI pValue)
    {
        UnityEngine.Debug.Log("RsSample.SomeMethod02(): " + iValue + " / " + sValue + " / " + pValue);
        return true;
    }

    public static string SomeMethod03(int iValue, string sValue, PointI pValue)
    {
        // Concatenates the string with pValue's string form.
        return sValue + pValue;
    }

    public static PointI SomeMethod04(int iValue, PointI pValue)
    {
        // Adds iValue to both coordinates, so (2, 5) with 3 returns (5, 8).
        pValue.x += iValue;
        pValue.y += iValue;
        return pValue;
    }

    public static IEnumerator SomeChore01(float time)
    {
        UnityEngine.Debug.Log("RsSample.SomeChore01(): Begin: " + time);
        // The second log runs only after the wait completes.
        yield return Melvezo.WaitFor.Seconds(time);
        UnityEngine.Debug.Log("RsSample.SomeChore01(): End");
    }
}
