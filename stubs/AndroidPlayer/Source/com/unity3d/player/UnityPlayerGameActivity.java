package com.unity3d.player;

// Placeholder for the player's builtin Java source.
public class UnityPlayerGameActivity
{
}
