using EchoBackend;
using Echo.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class PasswordTests : BackendTestBase
    {
        private const string ANNA_EMAIL = "anna.devries@demo-hospital.example";

        private static TMP_InputField Field(string text)
        {
            var field = new GameObject("Field").AddComponent<TMP_InputField>();
            field.text = text;
            return field;
        }

        private PasswordChangeUIManager BuildPasswordChange(string oldPassword, string newPassword, string repeatPassword, UnityEvent succeeded, UnityEvent failed)
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var page = new GameObject("PasswordChange");
            page.SetActive(false);
            var manager = page.AddComponent<PasswordChangeUIManager>();
            Set(manager, "_status", page.AddComponent<TextMeshProUGUI>());
            Set(manager, "_oldPassword", Field(oldPassword));
            Set(manager, "_newPassword", Field(newPassword));
            Set(manager, "_repeatPassword", Field(repeatPassword));
            Set(manager, "_submitButton", new GameObject("Submit").AddComponent<Button>());
            Set(manager, "_onPasswordUpdateSuccess", succeeded);
            Set(manager, "_onPasswordUpdateFailed", failed);
            page.SetActive(true);
            return manager;
        }

        private string StoredPassword() => (string)Backend.Snapshot()["users"][0]["password"];

        [Fact]
        public void ChangingThePasswordUpdatesItForTheSignedInUser()
        {
            GameObject app = Start(AppRoots.BuildCreate());
            SignIn(app.GetComponent<AuthenticationSystem>(), ANNA_TOKEN);
            bool succeeded = false;
            var onSuccess = new UnityEvent();
            onSuccess.AddListener(() => succeeded = true);
            PasswordChangeUIManager manager = BuildPasswordChange("Anna-Echo-2025", "Anna-New-2026", "Anna-New-2026", onSuccess, new UnityEvent());

            manager.SubmitNewPassword();
            EngineLoop.RunUntil(() => succeeded, 500);

            Assert.True(succeeded);
            Assert.Equal("Anna-New-2026", StoredPassword());
        }

        [Fact]
        public void AMismatchedRepeatSendsNothingAndAWrongOldPasswordFails()
        {
            GameObject app = Start(AppRoots.BuildCreate());
            SignIn(app.GetComponent<AuthenticationSystem>(), ANNA_TOKEN);
            bool failed = false;
            var onFailure = new UnityEvent();
            onFailure.AddListener(() => failed = true);

            PasswordChangeUIManager mismatch = BuildPasswordChange("Anna-Echo-2025", "Anna-New-2026", "Anna-Typo-2026", new UnityEvent(), onFailure);
            mismatch.SubmitNewPassword();
            EngineLoop.Run(50);
            Assert.Equal("Anna-Echo-2025", StoredPassword());

            PasswordChangeUIManager wrongOld = BuildPasswordChange("Not-Annas-Password", "Anna-New-2026", "Anna-New-2026", new UnityEvent(), onFailure);
            wrongOld.SubmitNewPassword();
            EngineLoop.RunUntil(() => failed, 500);

            Assert.True(failed);
            Assert.Equal("Anna-Echo-2025", StoredPassword());
        }

        [Fact]
        public void APasswordResetIsRequestedForAKnownUserOnly()
        {
            Start(AppRoots.BuildCreate());
            int succeeded = 0, failed = 0;
            PasswordRecoveryUIManager Build(string username)
            {
                var page = new GameObject("PasswordRecovery");
                page.SetActive(false);
                var manager = page.AddComponent<PasswordRecoveryUIManager>();
                Set(manager, "passwordRecoveryStatusText", page.AddComponent<TextMeshProUGUI>());
                Set(manager, "usernameInputField", Field(username));
                Set(manager, "submitButton", new GameObject("Submit").AddComponent<Button>());
                var onSuccess = new UnityEvent();
                onSuccess.AddListener(() => succeeded++);
                var onFail = new UnityEvent();
                onFail.AddListener(() => failed++);
                Set(manager, "onPasswordRecoverySuccess", onSuccess);
                Set(manager, "onPasswordRecoveryFail", onFail);
                page.SetActive(true);
                return manager;
            }

            Build(ANNA_EMAIL).ResetPassword();
            EngineLoop.RunUntil(() => succeeded == 1, 500);
            Build("nobody@demo-hospital.example").ResetPassword();
            EngineLoop.RunUntil(() => failed == 1, 500);

            Assert.Equal((1, 1), (succeeded, failed));
        }
    }
}
