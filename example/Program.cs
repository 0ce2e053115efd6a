// The example does the Unity host's part: it starts the scene, then turns each typed command into
// taps, ends the frame and prints the screen.
using System;

var scene = new Scene();
scene.Start();
Console.WriteLine(scene.Screen());
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine(scene.Run(line) ? scene.Screen() : "commands: type TEXT | press matchcode|privacy|agreement|tutorial|playpause | tap favorites|purchased|owned N");
}
