/*
 * The libraries' example: updates the sites that a JSON file names, from the package folder that
 * is the current directory, and prints each step's feedback and, at the end, the failed sites.
 * dotnet run --project example -- SITES.json [CERTIFICATE_FILE CERTIFICATE_PASSWORD]
 * SITES.json names one ecosystem (UpdateOptionsJson) or a list of API sites whose identity and
 * legacy services sites are looked up (UpdateOptionsJsonCloud).
 */
using AutoMapper;
using CalviRel.Library.Helpers;
using CalviRel.Library.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Setup.Common.Certificates;
using Setup.Common.FileManager;
using Setup.Common.JsonLoader;
using Setup.Common.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using TorbeTec.Library.Helpers;
using TorbeTec.Library.Models;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 1 when the sites file isn't valid JSON or any site failed, and 0 otherwise. Only
        /// a JsonException from the sites file becomes that exit code: a missing first argument, a
        /// missing file or a bad appsettings.json throws out of Main.
        /// </summary>
        public static int Main(string[] args)
        {
            // appsettings.json is read from the build output folder, not from the current
            // directory, which is the package folder. The same object later gives
            // CleanDestinationFolderStep, so both sections must be present.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            var updaterSettings = settings["UpdaterSettings"].ToObject<UpdaterSettings>();
            UpdateOptionsJson ecosystemSites = null;
            UpdateOptionsJsonCloud cloudSites = null;
            try
            {
                var sites = JObject.Parse(File.ReadAllText(args[0]));
                // A GarvaTecAPIWebsites property chooses the cloud shape. Any other object, even
                // an empty one, is read as one ecosystem.
                if (sites.ContainsKey(nameof(UpdateOptionsJsonCloud.GarvaTecAPIWebsites)))
                {
                    cloudSites = sites.ToObject<UpdateOptionsJsonCloud>();
                }
                else
                {
                    ecosystemSites = sites.ToObject<UpdateOptionsJson>();
                }
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"The sites file could not be read: {ex.Message}");
                return 1;
            }

            using (var loggerFactory = LoggerFactory.Create(x => x.AddSimpleConsole()))
            {
                var setupTool = new SetupTool(updaterSettings);
                // One CustomIISTool instance fills two of ToolsCollection's arguments and also
                // finds each API site's ecosystem below.
                var iisTool = new CustomIISTool(loggerFactory.CreateLogger<CustomIISTool>());
                var toolsCollection = new ToolsCollection(setupTool, updaterSettings, iisTool, new MapperConfiguration(x => { }).CreateMapper(),
                    new JsonLoaderTool(), new ZipTool(), new FileManagerTool(), settings["CleanDestinationFolderStep"].ToObject<CleanDestinationFolderStep>(),
                    new CertificateTool(), iisTool);
                var calviRel = new TorbeTec.Library.Models.CalviRel(toolsCollection);
                // The identity version is read once from the package and passed to every
                // UpdateOptions, as is the single certificate object built below.
                var garvaTecIdentityVersion = setupTool.GetGarvaTecIdentityVersion();
                Console.WriteLine($"Packaged versions: GarvaTecAPI {setupTool.GetGarvaTecAPIVersion()}, GarvaTecIdentity {garvaTecIdentityVersion}, GarvaTecLegacyServices {setupTool.GetGarvaTecLegacyServicesVersion()}");
                // Missing certificate arguments become empty strings, not null, and the
                // certificate is built even when no site gets updated.
                var certificate = new GarvaTecIdentityCertificate(args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "");
                // Holds at most one entry per API site: either a failed ecosystem lookup here or
                // the first failed step in Update.
                var errors = new List<WebsiteWithErrorJson>();

                if (ecosystemSites != null)
                {
                    Update(calviRel, new UpdateOptions(ecosystemSites.GarvaTecAPI, ecosystemSites.GarvaTecIdentity, ecosystemSites.GarvaTecLegacyServices, garvaTecIdentityVersion, certificate), errors);
                }
                else
                {
                    foreach (var garvaTecAPI in cloudSites.GarvaTecAPIWebsites)
                    {
                        var ecosystem = iisTool.GetGarvaTecAPIEcosystem(garvaTecAPI);
                        // A site whose identity or legacy-services site can't be found is recorded
                        // and skipped, so the sites after it still run.
                        if (ecosystem.GarvaTecIdentity == null || ecosystem.GarvaTecLegacyServices == null)
                        {
                            errors.Add(new WebsiteWithErrorJson { Name = garvaTecAPI, Step = "Find GarvaTecAPI ecosystem", Message = "GarvaTecIdentity or GarvaTecLegacyServices website could not be found" });
                            continue;
                        }
                        Update(calviRel, new UpdateOptions(garvaTecAPI, ecosystem.GarvaTecIdentity.Name, ecosystem.GarvaTecLegacyServices.Name, garvaTecIdentityVersion, certificate), errors);
                    }
                }

                // The list prints as indented JSON, as [] when every site succeeded, before the
                // exit code is returned.
                Console.WriteLine(JsonConvert.SerializeObject(errors, Formatting.Indented));
                return errors.Count == 0 ? 0 : 1;
            }
        }

        /// <summary>
        /// One CalviRel object serves every site, and Reset is called before each Execute.
        /// Enumeration stops at the first step that isn't completed: its name and message are
        /// recorded under the API site's name, and no later steps are requested.
        /// </summary>
        private static void Update(TorbeTec.Library.Models.CalviRel calviRel, UpdateOptions updateOptions, List<WebsiteWithErrorJson> errors)
        {
            calviRel.Reset();
            foreach (var step in calviRel.Execute(updateOptions, new ConsoleFeedback()))
            {
                if (!step.IsCompleted)
                {
                    errors.Add(new WebsiteWithErrorJson { Name = updateOptions.GarvaTecAPI, Step = step.Name, Message = step.ErrorMessage });
                    return;
                }
            }
        }

        /// <summary>
        /// Prints each feedback line as it is reported, on the reporting thread.
        /// </summary>
        private class ConsoleFeedback : IProgress<FeedbackEventHandler>
        {
            public void Report(FeedbackEventHandler value) => Console.WriteLine($"{value.FeedbackType}: {value.FeedbackMessage} [{value.EcosystemWebsites}]");
        }
    }
}
