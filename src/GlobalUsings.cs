/*
 * Settles the one name that both System and Godot declare: in this game's code, Environment is
 * always the process environment (System.Environment); the engine's is written Godot.Environment.
 */
global using Environment = System.Environment;
