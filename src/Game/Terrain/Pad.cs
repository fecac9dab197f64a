/*
 * Holds a circular area as a centre point and a radius.
 */
using Godot;
using Godot.Collections;
using RaltaFen.Ai;

namespace RaltaFen.Game.Terrain;

public readonly record struct Pad(Vector3 Center, float Radius);
