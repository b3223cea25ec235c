/*
 * Logs in as the seeded administrator on the shared fixture client and checks three things:
 * profile lookup, the upload and read-back of profile and cover pictures, and the serving of files
 * under api/Files with a media type for each action. The file cases write straight into a Files
 * folder relative to the working directory, so they assume the server reads from that same folder.
 */
using Quanovan.Classes.Profile;
using System.Net;
using System.Net.Http.Json;

namespace Quanovan.Tests
{
    public class ProfileAndFilesTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public ProfileAndFilesTests(TestApp app) => App = app;

        [Fact]
        public async Task GetProfile_returns_the_account()
        {
            // Login puts the admin token on the shared client's default header, so every request
            // below is authenticated.
            await App.Login();

            LoadProfile profile = await App.Client.GetFromJsonAsync<LoadProfile>("api/Profile/GetProfile?Username=" + TestApp.Admin);

            Assert.Equal(TestApp.Admin, profile.Username);
            Assert.Equal("Administrador", profile.Name);
            // An unknown username and a missing Username parameter both give 404.
            Assert.Equal(HttpStatusCode.NotFound, (await App.Client.GetAsync("api/Profile/GetProfile?Username=nadie@localhost")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await App.Client.GetAsync("api/Profile/GetProfile")).StatusCode);
        }

        /// <summary>
        /// Each case pairs the upload action with the Files action that serves what it stored.
        /// </summary>
        [Theory]
        [InlineData("Picture", "GetProfilePicture")]
        [InlineData("Cover", "GetCoverPicture")]
        public async Task Uploaded_picture_is_served_back(string upload, string serve)
        {
            await App.Login();
            byte[] content = { 137, 80, 78, 71, 1, 2, 3 };

            HttpResponseMessage response = await App.Client.PutAsJsonAsync("api/Profile/" + upload, new Picture { FileName = "yo.png", Content = content });
            // The body is the name the server stored the picture under; only its .png extension is
            // checked, not that it matches yo.png.
            string name = await response.Content.ReadAsStringAsync();

            Assert.EndsWith(".png", name);
            Assert.Equal(content, await App.Client.GetByteArrayAsync($"api/Files/{serve}?imageName={name}"));
            Assert.Equal(HttpStatusCode.NotFound, (await App.Client.GetAsync($"api/Files/{serve}?imageName=otra.png")).StatusCode);
            // The same bytes under a .txt name are refused with 400, so the upload depends on the
            // file name's extension.
            Assert.Equal(HttpStatusCode.BadRequest, (await App.Client.PutAsJsonAsync("api/Profile/" + upload, new Picture { FileName = "yo.txt", Content = content })).StatusCode);
        }

        [Theory]
        [InlineData("GetPicture", "imageName", "foto.jpg", "image/jpeg")]
        [InlineData("GetPdf", "fileName", "doc.pdf", "application/pdf")]
        [InlineData("GetAudio", "fileName", "voz.mp3", "audio/mpeg")]
        [InlineData("GetVideo", "fileName", "clip.mp4", "video/mp4")]
        [InlineData("GetFile", "fileName", "datos.bin", "application/octet-stream")]
        public async Task Files_are_served_with_their_mime_type(string action, string parameter, string file, string mime)
        {
            Directory.CreateDirectory("Files");
            // The last byte is the file name's length, so each case writes different content, e.g.
            // "foto.jpg" gives 8 and "datos.bin" gives 9.
            byte[] content = { 1, 2, 3, (byte)file.Length };
            File.WriteAllBytes(Path.Combine("Files", file), content);

            HttpResponseMessage response = await App.Client.GetAsync($"api/Files/{action}?{parameter}={file}");

            Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
            // Each action must label its file with the expected media type, e.g. datos.bin served
            // by GetFile as application/octet-stream.
            Assert.Equal(mime, response.Content.Headers.ContentType.MediaType);
            // A name that was never written, here with a falta- prefix, gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await App.Client.GetAsync($"api/Files/{action}?{parameter}=falta-{file}")).StatusCode);
        }
    }
}
