/*
 * Demo routines for an Entity Framework DbContext holding flights, pilots and passengers. Each
 * method opens its own context in a using block, so tracked entities never cross calls and only
 * the database itself is shared. Init replaces the database, the Befuellen methods insert sample
 * object graphs, Abfrage reads flights back with eager loading, and EF_Konflikt_BeiFlug catches a
 * DbUpdateConcurrencyException on save and lets the user keep the stored value or overwrite it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.Linq;

using ZentaVia;

using EFModell;

namespace de.ZalmeZo.CodeOnly 
{
	public class Demos
	{
		public static void Init()
		{
			Console.WriteLine("----------- Datenbank erstellen");
			// DropCreateDatabaseAlways deletes all existing data, and Initialize(force: true)
			// below runs it at once rather than on the context's first use.
			Database.SetInitializer<FluggesellschaftContext>(new DropCreateDatabaseAlways<FluggesellschaftContext>());

			Console.WriteLine(Database.DefaultConnectionFactory.GetType().FullName);

            using FluggesellschaftContext context = new FluggesellschaftContext();
            Console.WriteLine(context.Database.Connection.ConnectionString);
            context.Database.Initialize(force: true);
            
			Console.WriteLine("Init fertig.");
		}

		public static void ZalmeZoLog(string s)
		{
			// Log lines starting with "-" are shown in green and everything else in yellow; the
			// previous color is restored so later console output is unaffected.
			ConsoleColor previousColor = Console.ForegroundColor;
            if (!s.StartsWith("-"))
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }

            Console.Write(s);
			Console.ForegroundColor = previousColor;
		}

		public static void Befuellen_Fluege()
		{
			using FluggesellschaftContext context = new FluggesellschaftContext();
			// Routes all SQL issued by this context to ZalmeZoLog.
			context.Database.Log = Demos.ZalmeZoLog;

			// Saving after each removal while enumerating the loaded list; each iteration deletes
			// one flight from the database.
			foreach (Flug f in context.Fluege.ToList())
			{
				context.Fluege.Remove(f);

				context.SaveChanges();
			}

			Pilot p1		= new Pilot();
			p1.Name		    = "Meier";
			p1.Vorname		= "Max";
			p1.FlugscheinSeit = new DateTime(1970, 1, 1);

			context.Piloten.Add(p1);
			// The pilot gets its own SaveChanges, so it is inserted before any flight that refers
			// to it.
			context.SaveChanges();

			// Anlegen von 3 Flügen
			for (int flugNr = 1; flugNr <= 3; flugNr++)
			{
				Flug f = new Flug();
				f.Abflugort = "Essen/Mülheim";
				f.Zielort = "München";
				f.FreiePlaetze = 10;
				f.Plaetze = 210;
				f.Datum = new DateTime(2011, 8, 1);

				f.Pilot		= p1;
				// The same pilot fills both roles on every flight.
				f.Copilot	= p1;

				context.Fluege.Add(f);

				// GetValidationErrors checks only tracked added or modified entities and just
				// prints the results; SaveChanges still validates on its own.
				IEnumerable<DbEntityValidationResult> errors = context.GetValidationErrors();
				foreach (DbEntityValidationResult vr in errors)
				{
					Console.WriteLine(vr.Entry.Entity.ToString());
					foreach (DbValidationError error in vr.ValidationErrors)
					{
						Console.WriteLine(error.PropertyName + ": " + error.ErrorMessage);
					}
				}

				context.SaveChanges();
				// FlugNr is read only after SaveChanges, so a database-generated value is already
				// filled in.
				Console.WriteLine("Flug #" + f.FlugNr);

				// 2 Passagiere für einen Flug 
				f.Passagiere = new List<Passagier>();

				for (int passNr = 1; passNr <= 2; passNr++)
				{
					Passagier p = new Passagier();
					p.Vorname = "Max" + passNr;
					p.Name = "Mustermann" + passNr;
					p.KundenStatus = "A";
					f.Passagiere.Add(p);
				}

			}

			
			// One SaveChanges per flight; each of the three new flights goes from 10 to 9 free
			// seats, and the first save here also inserts the third flight's passengers.
			foreach (Flug f in context.Fluege.ToList())
			{
				f.FreiePlaetze--;
				context.SaveChanges();
			}
		}

		public static void Befuellen_kurz()
		{
			// The graph is built before any context exists; nothing is looked up, so each call
			// inserts a new flight, pilot and passengers.
			Pilot pilot1 	= new Pilot();
			pilot1.Name 	= "Mustermann";
			pilot1.Vorname 	= "Max";
			pilot1.FlugscheinSeit = new DateTime(1970, 1, 1);

			Pilot pilot2 	= new Pilot();
			pilot2.Name 	= "Musterfrau";
			pilot2.Vorname 	= "Martina";
			pilot2.FlugscheinSeit = new DateTime(1968, 1, 1);

			Flug flug42 		= new Flug();
			flug42.Abflugort 	= "Essen/Mülheim";
			flug42.Zielort 		= "Hannover";
			flug42.Plaetze 		= 150;
			flug42.Datum 		= new DateTime(2014,8,1);

			flug42.Pilot 		= pilot2;
			flug42.Copilot 		= pilot2;

			flug42.Passagiere = new List<Passagier>();
			for ( int pNr = 1; pNr <= 10; pNr++) {
				Passagier passagier1 	= new Passagier();
				passagier1.Name 		= "Passagier #" + pNr;
				passagier1.Vorname 		= "";
				passagier1.KundenStatus = "C";
				flug42.Passagiere.Add(passagier1);
				Console.WriteLine(passagier1.Name);
			}

			using (FluggesellschaftContext context = new FluggesellschaftContext())
			{
                context.Database.Log = Console.WriteLine;
				// Add marks the flight and every object reachable from it as Added, so one
				// SaveChanges inserts the whole graph, including pilot2 and the ten passengers.
				context.Fluege.Add(flug42);

				int count = context.SaveChanges();
				Console.WriteLine("Anzahl gespeicherter Datensätze: " + count);
			}

		}
		public static void Befuellen()
		{
			using (FluggesellschaftContext context = new FluggesellschaftContext()) 
			{
				Console.WriteLine("----------- Datenbank befüllen");


				Pilot p1 		= new Pilot();
				p1.Name 		= "Meier";
				p1.Vorname 		= "Max";
				context.Piloten.Add(p1);
				context.SaveChanges();

				// Anlegen von 3 Flügen
				for ( int flugNr = 1; flugNr <= 3; flugNr++) {
					Flug f = new Flug();
					f.Abflugort = "Essen/Mülheim";
					f.Zielort = "München";
					f.FreiePlaetze = 10;
					f.Plaetze = 10;
					f.Datum = new DateTime(2011, 8, 1);
					f.Passagiere = new List<Passagier>();

					f.Pilot = p1;
					context.Fluege.Add(f);

					// Anlegen von 9 Passagieren je Flug
					for ( int passagier = 1; passagier < 10; passagier++) {
						Passagier p = new Passagier();
						// The name comes from a product, so it repeats across flights, e.g. flight
						// 2 passenger 3 and flight 3 passenger 2 are both "Passagier #6".
						p.Name = "Passagier #" + (flugNr * passagier);
						p.Vorname = "";
						p.KundenStatus = "C";
						f.Passagiere.Add(p);
						Console.WriteLine(p.Name);
					}
				}
				context.SaveChanges();
			}
			Console.WriteLine("OK");
		}


		public static void Abfrage()
		{
			Console.WriteLine("----------- Abfragen");
			using (FluggesellschaftContext context = new FluggesellschaftContext()) 
			{

				// Include loads passengers, pilot and copilot in the same query, so the loop below
				// reads them from memory.
				IQueryable<Flug>query1 = context.Fluege
						.Include(f => f.Passagiere)
						.Include(f => f.Pilot)
						.Include(f => f.Copilot);


				// The whole chain becomes one SQL query; Skip(10).Take(5) returns matches 11 to 15
				// by descending date. If the database holds only the nine flights from Main (150
				// seats, ten status-C passengers, pilot and copilot set), Skip(10) leaves nothing
				// to print. Flights from Befuellen set no Copilot and never match.
				var query2
						= query1
						.Where(f => f.Abflugort=="Essen/Mülheim"
							&& f.Plaetze > f.Passagiere.Count
							&& f.Passagiere.Any(p => p.KundenStatus=="C")
							&& f.Pilot	!= null
							&& f.Copilot!= null
							)
						.OrderByDescending(f => f.Datum)
						.Skip(10)	// z. B. danach
						.Take(5);	// nur so viel  

				foreach (Flug f in query2.ToList())
				{
						Console.WriteLine("Flug #" + f.FlugNr 
						+ " wird geflogen von " + f.Pilot.Name 
						+ " und " + f.Copilot.Name);
						foreach (Passagier p in f.Passagiere)
						{
							Console.WriteLine(" - "+ p.Name);
						}
				}
			}
		}

		public static void PrintWhite( string s )
		{
			CUI.Print(s, ConsoleColor.White);
		}
		public static void EF_Konflikt_BeiFlug()
		{
			// Meant to run in two processes; the pause below leaves time for the other process to
			// save the same flight in between.
			Console.WriteLine("EFTest_Speichern/Beispiel4_Konflikt in Prozess ID="
				+ Process.GetCurrentProcess().Id);

			using (FluggesellschaftContext context1 = new FluggesellschaftContext()) 
			{
				context1.Database.Log = PrintWhite;
				int flugNr 
					= context1.Fluege.OrderBy(x => x.FlugNr).FirstOrDefault().FlugNr;
				Flug flug1
					= context1
						.Fluege
						.Where(x => x.FlugNr == flugNr)
						.SingleOrDefault();
				Console.WriteLine("Flug "+ flugNr + ": "
						+ DateTime.Now.ToLongTimeString() 
						+ ": Freie Plätze VORHER: " + flug1.FreiePlaetze);

				Console.WriteLine("Warte auf ENTER...");
				Console.ReadLine();

				// Neuer Wert
				flug1.FreiePlaetze = (short)new Random(DateTime.Now.Millisecond).Next(1, 100);
				Console.WriteLine (DateTime.Now.ToLongTimeString() 
					+ ": Freie Plätze NEU: "+ flug1.FreiePlaetze);


				try
				{
					context1.GetValidationErrors().PrintValErrors();

					context1.SaveChanges();

				}
				catch (DbUpdateConcurrencyException ex)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine(DateTime.Now.ToLongTimeString() 
						+ ": Fehler: Ein anderer Benutzer hat bereits geändert!");

					// Only flug1 was modified, so exactly one entry can be in conflict.
					var entry = ex.Entries.Single();
					// GetDatabaseValues queries the row as it is now, and ToObject builds an
					// untracked Flug from those values.
					var dbvalues = (Flug)entry.GetDatabaseValues().ToObject();
					Console.WriteLine(DateTime.Now.ToLongTimeString()
					+ ": Der andere Benutzer hat gespeichert: Freie Plätze=" + dbvalues.FreiePlaetze);

					Console.WriteLine("Möchten Sie den Wert des anderen Benutzers  übernehmen (Taste '1') oder überschreiben (Taste '2')?");

					ConsoleKeyInfo x = Console.ReadKey();

					if ( x.Key == ConsoleKey.D1) {
						Console.WriteLine("Sie haben gewählt: Option 1: übernehmen");
						// Reload replaces flug1's values with the stored ones and discards the
						// random value, so nothing is written.
						context1.Entry(flug1).Reload();
                    }
                    else
                    {
						Console.WriteLine("Sie haben gewählt: Option 2: überschreiben");
						Console.ForegroundColor = ConsoleColor.Gray;

						// Setting the original values to the current database values makes the
						// next save's concurrency check match the stored row, so the local value
						// overwrites the other user's.
						context1.Entry(flug1).OriginalValues.SetValues(context1.Entry(flug1).GetDatabaseValues());

						EFDBContextDemos.Verbesserungen_DbContext.EF_Util.PrintChangeInfo(context1);

						int count = context1.SaveChanges();
						Console.WriteLine("SaveChanges: Gespeicherte Änderungen: " + count);
                    }
				}
				// Shows the reloaded value under option 1 and the process's own value otherwise.
				Console.WriteLine(DateTime.Now.ToLongTimeString()
					+ ": Freie Plätze NACHHER: " + flug1.FreiePlaetze);
			}
		}
	}
}
