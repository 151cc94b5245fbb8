using System.Collections;
using System.Collections.Generic;
using System.IO;
using Echo.Shared.Api;
using Echo.Example;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class PlatformFilesTests : BackendTestBase
    {
        private readonly GameObject _app;
        private readonly UserInOrganization _user;

        public PlatformFilesTests()
        {
            _app = Start(AppRoots.BuildCreate());
            var authentication = _app.GetComponent<AuthenticationSystem>();
            SignIn(authentication, ANNA_TOKEN);
            _user = authentication.currentUser;
        }

        private RemoteFileDownloadStatus Download(ImageType type)
        {
            RemoteFileDownloadStatus status = default;
            _app.GetComponent<ImageFileSystem>().DownloadImages(_user, type, s => status = s);
            Assert.True(EngineLoop.RunUntil(() => status.isDone, 500));
            return status;
        }

        [Fact]
        public void ImagesAreDownloadedCachedWithTheirEtagAndTurnedIntoTextures()
        {
            var images = _app.GetComponent<ImageFileSystem>();

            Assert.True(Download(ImageType.InteractableImage).result.success);
            Assert.Contains("patient_monitor.png", images.GetCachedFileNames(ImageType.InteractableImage));
            Texture2D texture = images.GetTexture("patient_monitor.png");
            Assert.NotNull(texture);
            Assert.True(texture.width > 0);

            images.ClearRuntimeCache();
            Assert.Empty(images.GetCachedFileNames(ImageType.InteractableImage));
            RemoteFileDownloadStatus again = Download(ImageType.InteractableImage);
            Assert.True(again.result.success);
            Assert.NotNull(images.GetTexture("patient_monitor.png"));
        }

        [Fact]
        public void AnImageDownloadsAsItselfBesideItsThumbnailAndTheThumbnailRegisters()
        {
            var images = _app.GetComponent<ImageFileSystem>();
            Download(ImageType.UserUploadedImage);
            Download(ImageType.InteractableGroupImage);
            byte[] purple = images.GetTexture("ward_poster.png").EncodeToPNG();
            byte[] yellow = images.GetTexture("bedside_equipment.png").EncodeToPNG();
            // Listed after its thumbnails/ entry, as a name past "thumbnails" is.
            RunRoutine(images.UploadUserImageRoutine(_user, "images/interactables/wall_clock.png", purple));
            RunRoutine(images.UploadUserImageRoutine(_user, "images/interactables/thumbnails/wall_clock.png", yellow));

            RemoteFileDownloadStatus download = Download(ImageType.InteractableImage);
            RemoteFileDownloadStatus thumbnails = default;
            images.DownloadThumbnails(_user, ImageType.InteractableImage, s => thumbnails = s);
            Assert.True(EngineLoop.RunUntil(() => thumbnails.isDone, 500));

            Assert.Equal(images.GetCachedFileNames(ImageType.InteractableImage).Length, download.totalCount);
            Assert.Equal(purple, images.GetTexture("wall_clock.png").EncodeToPNG());
            Assert.Contains("wall_clock.thumb", images.GetCachedThumbnailNames(ImageType.InteractableImage));
            Assert.Equal(yellow, images.GetTexture("wall_clock.thumb").EncodeToPNG());
        }

        [Fact]
        public void UploadedImagesCanBeDownloadedAndDeletedAgain()
        {
            var images = _app.GetComponent<ImageFileSystem>();
            Assert.True(Download(ImageType.UserUploadedImage).result.success);
            byte[] png = images.GetTexture("ward_poster.png").EncodeToPNG();

            RunRoutine(images.UploadUserImageRoutine(_user, "user-uploads/images/photo.png", png));
            images.ClearRuntimeCache(ImageType.UserUploadedImage);
            Download(ImageType.UserUploadedImage);
            Assert.Contains("photo.png", images.GetCachedFileNames(ImageType.UserUploadedImage));

            RunRoutine(images.DeleteUserImageRoutine(_user, "user-uploads/images/photo.png"));
            images.ClearRuntimeCache(ImageType.UserUploadedImage);
            Download(ImageType.UserUploadedImage);
            Assert.DoesNotContain("photo.png", images.GetCachedFileNames(ImageType.UserUploadedImage));
        }

        [Fact]
        public void AnUploadTheStorageRefusesIsReported()
        {
            var images = _app.GetComponent<ImageFileSystem>();
            var warnings = new List<string>();
            Application.LogCallback log = (message, _, type) =>
            {
                if (type == LogType.Warning) warnings.Add(message);
            };
            _user.api_access_token = "expired";

            Application.logMessageReceived += log;
            RunRoutine(images.UploadUserImageRoutine(_user, "user-uploads/images/photo.png", new byte[] { 1, 2, 3 }));
            Application.logMessageReceived -= log;

            Assert.Contains(warnings, warning => warning.Contains("Could not upload file user-uploads/images/photo.png"));
        }

        [Fact]
        public void PublicAIImagesAreFoundForAnOrganisationWhoseTokenDiffersInLengthFromThePublicOne()
        {
            // Bram's organisation signs its storage with a token of another length than the public storage of his licence.
            EngineLoop.Reset();
            Start(AppRoots.BuildExplore());
            SignIn(EchoExplore.authentication, BRAM_TOKEN);
            UserInOrganization bram = EchoExplore.authentication.currentUser;

            // As Explore's media download asks for them once the licence allows AI; both ask for the public storage.
            RemoteFileDownloadStatus models = default, interactables = default;
            EchoExplore.images.DownloadPublicImages(bram, PublicContentType.AI, ImageType.ModelImage, s => models = s);
            EchoExplore.images.DownloadPublicImages(bram, PublicContentType.AI, ImageType.InteractableImage, s => interactables = s);
            Assert.True(ExploreTestKit.WaitForBackend(() => models.isDone && interactables.isDone));

            Assert.True(models.result.success && interactables.result.success);
            Assert.NotNull(EchoExplore.images.GetTexture("office.png"));
            Assert.NotNull(EchoExplore.images.GetTexture("whiteboard.png"));
        }

        [Fact]
        public void VideosAreDownloadedToFilesThatThePlayersCanOpen()
        {
            var videos = _app.GetComponent<VideoFileSystem>();
            RemoteFileDownloadStatus status = default;
            videos.DownloadVideos(_user, VideoType.UserUploadedVideo, s => status = s);
            Assert.True(EngineLoop.RunUntil(() => status.isDone, 500));

            Assert.Equal(new[] { "hand_hygiene.mp4" }, videos.GetCachedFileNames(VideoType.UserUploadedVideo));
            Assert.True(File.Exists(videos.GetFilePathOfVideo("hand_hygiene.mp4")));
            Assert.Null(videos.GetFilePathOfVideo("unknown.mp4"));
        }

        [Fact]
        public void TheCacheKeepsTextEncryptedPerOrganisationUntilTheOrganisationCacheIsDeleted()
        {
            var cache = _app.GetComponent<CacheSystem>();
            cache.StoreTextToCache(_user, "scenario list", "Scenario.cache");

            string path = Path.Combine(CacheSystem.cacheDirectory, cache.GetCachePathForUser(_user, "Scenario.cache"));
            Assert.NotEqual("scenario list", File.ReadAllText(path));
            Assert.Equal("scenario list", cache.ReadTextFromCache(cache.GetCachePathForUser(_user, "Scenario.cache")));

            CacheSystem.DeleteOrganisationCache(_user.organization);
            Assert.False(cache.FileExists(_user, "Scenario.cache"));
        }

        private void RunRoutine(IEnumerator routine)
        {
            bool done = false;
            _app.GetComponent<ImageFileSystem>().StartCoroutine(Wrap(routine, () => done = true));
            Assert.True(EngineLoop.RunUntil(() => done, 500));
        }

        private static IEnumerator Wrap(IEnumerator routine, System.Action done)
        {
            yield return routine;
            done();
        }
    }
}
