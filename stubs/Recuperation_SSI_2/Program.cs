// Stand-in for Recuperation_SSI_2.exe, the program that CheckRecupSSI watches. It is not that
// program: it prints one line when it starts, then runs until it is closed.
using System;
using System.Threading;

Console.WriteLine("Recuperation_SSI_2 stand-in started");
Thread.Sleep(Timeout.Infinite);
