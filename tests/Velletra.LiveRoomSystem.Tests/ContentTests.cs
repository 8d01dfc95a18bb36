/*
 * Checks how content objects registered with the notify system become room objects: their content
 * id and metadata properties, the manager collection they are filed under, holo content loaded
 * component by component into properties and a recording engine, script modules from plain text or
 * zipped .hs packages, and texture assets. Each test registers notify objects and matching room
 * objects with AddObject before joining. Because loading runs asynchronously, tests then poll with
 * Eventually and read properties inside OnScheduler. Props, Value and Metadata reach into the
 * property tree by absolute path.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Velletra.Comm.AssetLocation;
using Velletra.Comm.Comm.LiveTypes;
using Velletra.Comm.Comm.NotifyApi;
using Velletra.Comm.Content;
using Velletra.Comm.Prop;
using Xunit;
using static Velletra.LiveRoomSystem.Tests.RoomObjectTests;

namespace Velletra.LiveRoomSystem.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Registers the notify object, stores data under slot (a new default ObjectAssetIdentifier
        /// when slot is null), and creates a room object at /objects/{id} whose ContentId refers to
        /// it; null data leaves the object without an asset, as for "h".
        /// </summary>
        private static InMemoryNotifyObject AddObject(TestRoom room, string id, ObjectCategoryEnum category, string filename, byte[] data,
            ObjectAssetIdentifier slot = null)
        {
            var o = room.Notify.AddObject(id, category, filename);
            if (data != null) o.Assets[slot ?? new ObjectAssetIdentifier()] = new AssetSource(data);
            room.Create("/objects/" + id, op => op.ContentId = Id(id));
            return o;
        }

        /// <summary>
        /// Finds the property container at an absolute path such as "/objects/s".
        /// </summary>
        private static PropertySetManager Props(RoomSystem rs, string path) => rs.PropertiesRoot.SearchForContainer(new PropertyId(path));

        /// <summary>
        /// Unwraps both Current and the inner value and returns it boxed, so Assert.Equal compares
        /// the raw value against a literal.
        /// </summary>
        private static object Value<T>(ITypedProperty<T> p) => p.Current.Value.Value;

        /// <summary>
        /// The null-conditional call yields null, rather than throwing, when the metadata property
        /// holds no JSON value.
        /// </summary>
        private static string Metadata(RoomSystem rs, string path) => Props(rs, path).GetJsonProperty("metadata").Current.Value.Value?.ToJsonString();

        [Fact]
        public async Task Content_object_gets_content_id_metadata_and_a_manager_for_its_category()
        {
            using var room = new TestRoom();
            var s = AddObject(room, "s", ObjectCategoryEnum.HoloWorldScriptCategory, "s.js", Encoding.UTF8.GetBytes("run()"));
            s.Metadata = new Dictionary<string, string> { ["k"] = "v" };
            var h = AddObject(room, "h", ObjectCategoryEnum.HoloWorldContentCategory, "h.holo", null);
            h.HoloMetadata.Value = new NotifyHoloMetadata { Metadata = new Dictionary<string, string> { ["fromHolo"] = "1" } };
            var rs = await room.Join("ann", cache: new ServerContentCacheManager(TestRoom.TempFolder()));
            var objs = rs.ObjectManager.Objects;

            // Waits both for the holo object to be filed and for the script's single module to
            // load before anything is asserted.
            await room.Eventually(() => Has(objs.HoloContents, "/objects/h") && rs.ScriptSys.LoadedModules.Value.Count == 1);
            await room.OnScheduler(() =>
            {
                Assert.True(Has(objs.ScriptContents, "/objects/s"));
                Assert.Equal("s", Value(Props(rs, "/objects/s").GetStringProperty("contentId")));
                // The notify metadata dictionary is exposed as a JSON object string, so { k = v }
                // reads back as {"k":"v"}.
                Assert.Equal("{\"k\":\"v\"}", Metadata(rs, "/objects/s"));
                // Only holo metadata, no notify metadata: the property must still be defined.
                Assert.Equal("{\"fromHolo\":\"1\"}", Metadata(rs, "/objects/h"));
                // Recategorising the script object as holo content on the scheduler thread should
                // move it between manager collections.
                s.Category.Value = ObjectCategoryEnum.HoloWorldContentCategory;
            });

            // After the move the object is filed only under HoloContents.
            await room.Eventually(() => Has(objs.HoloContents, "/objects/s") && !Has(objs.ScriptContents, "/objects/s"));
            // The module it had loaded is unloaded, leaving no loaded modules.
            Assert.Empty(rs.ScriptSys.LoadedModules.Value);
        }

        [Fact]
        public async Task Holo_content_loads_components_dependency_first_into_properties_and_engine()
        {
            using var room = new TestRoom();
            // The components are listed out of dependency order: obj uses geo and mat, and mat
            // uses tex, yet all three come after obj in the list.
            const string holo = @"{ ""rootMetadata"": { ""leftHanded"": false }, ""components"": [
              { ""type"": ""transform"", ""id"": ""root"", ""name"": ""Root"" },
              { ""type"": ""object"", ""id"": ""obj"", ""parent"": ""root"", ""name"": ""Cube"", ""geometry"": ""geo"", ""materials"": [""mat""] },
              { ""type"": ""material"", ""id"": ""mat"", ""shader"": ""Standard"", ""colorParameters"": { ""_Color"": [1,0,0,1] }, ""textureParameters"": { ""_MainTex"": ""tex"" } },
              { ""type"": ""texture"", ""id"": ""tex"", ""extension"": ""png"", ""data"": ""AAEC"" },
              { ""type"": ""proceduralGeometry"", ""id"": ""geo"", ""mesh"": { ""shape"": ""box"" } },
              { ""type"": ""light"", ""id"": ""l"", ""parent"": ""root"", ""lightType"": ""Spot"", ""spotAngleInner"": 20, ""spotAngleOuter"": 50 } ] }";
            // The holo JSON is stored under ObjectContentIdentifier instead of the default asset
            // slot.
            AddObject(room, "h", ObjectCategoryEnum.HoloWorldContentCategory, "h.holo", Encoding.UTF8.GetBytes(holo), ObjectAssetIdentifier.ObjectContentIdentifier);
            var engine = new RecordingEngine();
            var rs = await room.Join("ann", new RoomSystemOptions { LoadContentObjectsHoloContent = true }, engine,
                new ServerContentCacheManager(TestRoom.TempFolder()));

            // The light is the last expected engine call, so once it appears the whole sequence is
            // complete.
            await room.Eventually(() => engine.Calls.Any(c => c.StartsWith("Light")));
            // Each dependency reaches the engine before whatever uses it: texture before material,
            // material and mesh before the object, and the transform root first; each component's
            // path is its id under the owning object's path.
            Assert.Equal(new[] { "Transform /objects/h/root", "Texture /objects/h/tex", "Material /objects/h/mat", "Mesh /objects/h/geo",
                "Object /objects/h/obj", "Light /objects/h/l" }, engine.Calls.Where(c => c.Contains("/objects/h/")));
            await room.OnScheduler(() =>
            {
                Assert.Equal("Root", Value(Props(rs, "/objects/h/root").GetStringProperty("name")));
                // The _Color array [1,0,0,1] becomes a color whose R is 1 and G is 0.
                Assert.Equal(1f, Props(rs, "/objects/h/mat").GetColorProperty("_Color").Current.Value.Value.R);
                Assert.Equal(0f, Props(rs, "/objects/h/mat").GetColorProperty("_Color").Current.Value.Value.G);
                // The texture parameter becomes a link property holding the relative path "../tex"
                // from mat to its sibling tex.
                Assert.Equal("../tex", Value(Props(rs, "/objects/h/mat").GetLinkProperty("_MainTex")).ToString());
                var light = Props(rs, "/objects/h/l");
                // The light's spotAngleOuter 50 and spotAngleInner 20 surface as the scalar
                // properties spotAngleOuterDegrees and spotAngleInnerDegrees.
                Assert.Equal(50.0, Value(light.GetScalarProperty("spotAngleOuterDegrees")));
                Assert.Equal(20.0, Value(light.GetScalarProperty("spotAngleInnerDegrees")));
            });
        }

        /// <summary>
        /// Builds an in-memory zip with one entry per (Name, Text) pair.
        /// </summary>
        private static byte[] Zip(params (string Name, string Text)[] files)
        {
            var ms = new MemoryStream();
            // leaveOpen is true so ms survives disposal of the archive, which writes the zip's
            // central directory; ToArray runs only after that, so the bytes form a complete zip.
            using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in files)
                    using (var w = new StreamWriter(za.CreateEntry(f.Name).Open())) w.Write(f.Text);
            return ms.ToArray();
        }

        [Fact]
        public async Task Script_content_loads_plain_text_or_the_hs_package_main_as_a_module()
        {
            using var room = new TestRoom();
            var plain = AddObject(room, "plain", ObjectCategoryEnum.HoloWorldScriptCategory, "main.js", Encoding.UTF8.GetBytes("log('plain')"));
            // The plain script's module name comes from its script metadata.
            plain.ScriptMetadata.Value = new NotifyScriptMetadata { ModuleName = "plainMod", ModuleVersion = "1.0" };
            AddObject(room, "pkg", ObjectCategoryEnum.HoloWorldScriptCategory, "pkg.hs",
                Zip(("package.json", "{\"main\":\"src/index.js\"}"), ("src/index.js", "log('from package')")));
            var rs = await room.Join("ann", cache: new ServerContentCacheManager(TestRoom.TempFolder()));

            await room.Eventually(() => rs.ScriptSys.LoadedModules.Value.Count == 2);
            // Sorting by UniqueScriptId gives a fixed order, because "/objects/pkg" sorts before
            // "/objects/plain".
            var modules = rs.ScriptSys.LoadedModules.Value.OrderBy(m => m.Initiator.UniqueScriptId).ToList();
            Assert.Equal(new[] { "/objects/pkg", "/objects/plain" }, modules.Select(m => m.Initiator.UniqueScriptId));
            Assert.Equal("log('from package')", modules[0].Text);
            Assert.Equal("log('plain')", modules[1].Text);
            Assert.Equal("plainMod", modules[1].Name);
            // Both ids are compared as strings, so the module's originating container must be the
            // object at /objects/plain.
            Assert.Equal(new PropertyId("/objects/plain").ToString(), modules[1].Initiator.OriginatingPropertyContainer.AbsoluteId.ToString());
        }

        [Fact]
        public async Task Hs_package_without_package_json_or_a_string_main_or_its_main_file_loads_no_module()
        {
            using var room = new TestRoom();
            // No package.json, so there is no main to follow.
            AddObject(room, "nojson", ObjectCategoryEnum.HoloWorldScriptCategory, "a.hs", Zip(("index.js", "a()")));
            // main is the number 5; the entry named "5" shows that a non-string main is not used
            // as a file name.
            AddObject(room, "nomain", ObjectCategoryEnum.HoloWorldScriptCategory, "b.hs", Zip(("package.json", "{\"main\":5}"), ("5", "b()")));
            // main "Index.js" differs only in case from the entry "index.js", and no module loads,
            // so the lookup is case-sensitive.
            AddObject(room, "nofile", ObjectCategoryEnum.HoloWorldScriptCategory, "c.hs", Zip(("package.json", "{\"main\":\"Index.js\"}"), ("index.js", "c()")));
            AddObject(room, "good", ObjectCategoryEnum.HoloWorldScriptCategory, "d.hs", Zip(("package.json", "{\"main\":\"index.js\"}"), ("index.js", "d()")));
            var rs = await room.Join("ann", cache: new ServerContentCacheManager(TestRoom.TempFolder()));

            // Waits until all four objects are filed and one module is loaded, then for the room
            // objects to finish loading, so a late extra module would already be present.
            await room.Eventually(() => rs.ObjectManager.Objects.ScriptContents.Count() == 4 && rs.ScriptSys.LoadedModules.Value.Count > 0);
            await rs.ObjectManager.AwaitRoomObjectsLoaded();
            Assert.Equal(new[] { "d()" }, rs.ScriptSys.LoadedModules.Value.Select(m => m.Text));
        }

        [Fact]
        public async Task Texture_asset_gets_asset_properties_and_an_engine_texture_of_its_bytes()
        {
            using var room = new TestRoom();
            // The file extension is upper-case "PNG" and the asset name is "Wood".
            var t = room.Notify.AddObject("tex", ObjectCategoryEnum.HoloWorldAssetCategory, "wood.PNG", "Wood");
            t.Assets[new ObjectAssetIdentifier()] = new AssetSource(new byte[] { 1, 2, 3, 4, 5 });
            t.Usage.Value = AssetUsageEnum.Texture;
            room.Create("/objects/tex", op => op.Asset = Id("tex"));
            var engine = new RecordingEngine();
            var rs = await room.Join("ann", new RoomSystemOptions { LoadContentAssetsTextures = true }, engine,
                new ServerContentCacheManager(TestRoom.TempFolder()));

            await room.Eventually(() => engine.Textures.Count == 1 && Has(rs.ObjectManager.Objects.TextureAssets, "/objects/tex"));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, engine.LastTextureBytes);
            Assert.True(engine.Textures.TryPeek(out var req));
            // The texture request carries the lower-cased extension "png", the name and the byte
            // length 5.
            Assert.Equal(("png", "Wood", 5L), (req.Extension, req.Name, req.Length));
            Assert.Contains("Texture /objects/tex", engine.Calls);
            await room.OnScheduler(() =>
            {
                var props = Props(rs, "/objects/tex");
                // The asset properties hold lower-case type, asset type and usage strings plus the
                // notify object's name and its content id.
                Assert.Equal(new object[] { "asset", "texture", "Wood", "texture", "tex" }, new[] { "type", "assettype", "name", "usage", "contentId" }
                    .Select(p => Value(props.GetStringProperty(p))));
                // Changing the notify usage to Skybox updates the usage property within this same
                // scheduler callback, as the next line checks.
                t.Usage.Value = AssetUsageEnum.Skybox;
                Assert.Equal("skybox", Value(props.GetStringProperty("usage")));
            });
        }
    }
}
