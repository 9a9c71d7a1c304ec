/*
 * Subclasses Module with a constructor and three overrides whose bodies are empty and do not call
 * base.
 */
using Melvezo;
using UnityEngine;

public class GlobalHandlerModule : Module
{
    public GlobalHandlerModule()
    {

    }

    public override void OnRegistered()
    {
    }

    public override void Update()
    {
    }

    public override void OnUnregistering()
    {
    }
}
