/*
 * Inserts the same sample flight nine times, runs the query demo, then waits for Enter before
 * exiting.
 */
using System;

using de.ZalmeZo.CodeOnly;

namespace EF41CodeOnlyDemo
{
	class Program
	{
		static void Main(string[] args)
		{
            Console.WriteLine("Start");

            for (int i=1; i<10; i++)
                Demos.Befuellen_kurz();

            Demos.Abfrage();

			Console.WriteLine("Ende");
			Console.ReadLine();

		}
	}
}
