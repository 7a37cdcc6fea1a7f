/*
 * Main parses the sample profile from the Profiles folder beside the executable and uses its
 * dataset Username as the Dropbox token. It then calls the connector's licence, app-validation,
 * template, user-count and classification entry points in that order, printing each result, and
 * finally creates and stops a DropBoxSQLInsertion.
 */
using System;
using System.IO;
using DDCDropBox;
using XMLManager;

namespace Example
{
    /// <summary>
    /// Does the platform's part for a Dropbox dataset: reads a profile, calls the connector's
    /// entry points and starts the engine-mode report loader, printing what comes back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Profile profile = (Profile)XMLParser.ParseXML(Path.Combine(folder, "Profiles", "SampleProfile.xml"), typeof(Profile));
            // The Username field carries the access token that every connector call below
            // receives.
            string token = profile.Dataset.Username;
            Console.WriteLine("Profile: " + profile.Name + " (" + profile.Dataset.Component + ", " + profile.Templates.TemplateList.Count + " templates)");

            DDCDropBoxMain main = new DDCDropBoxMain();
            Console.WriteLine("UnBlockApi (Chilkat licence): " + main.UnBlockApi());

            string error = string.Empty;
            Console.WriteLine("ValidateDropBoxApp: " + main.ValidateDropBoxApp(token, ref error) + " " + error);

            bool valid = false;
            // error is reset before each call so that a message left by an earlier call is not
            // printed again with this one.
            error = string.Empty;
            string templateId = main.ValidateAndGetTemplateIDForClassification(token, ref valid, ref error);
            Console.WriteLine("ValidateAndGetTemplateIDForClassification: \"" + templateId + "\", valid " + valid + " " + error);

            Console.WriteLine("GetUsersCount: " + main.GetUsersCount(token));

            bool started = main.StartDropBoxClassification(profile);
            // strErrorString is a public field of the connector, read after the call to show why
            // starting may have failed.
            Console.WriteLine("StartDropBoxClassification: " + started + ", strErrorString \"" + main.strErrorString + "\"");

            DropBoxSQLInsertion loader = new DropBoxSQLInsertion();
            Console.WriteLine("Engine-mode loader started on " + Path.Combine(folder, "DDCModule", "DropBoxCache", "TempFileServer"));
            loader.StopSQLInsertion();
            Console.WriteLine("Logs: " + Path.Combine(folder, "Logs"));
        }
    }
}
