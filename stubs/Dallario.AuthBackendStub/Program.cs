// Stand-in for the Dallario sign-in backend that the dev channel calls at http://127.0.0.1:8787/
// (DesktopAuthBackendAuthorityService.DevBaseUrl). Plain, no accounts: every browser sign-in
// succeeds for one local stand-in user, and device licence activation is always refused.
Dallario.AuthBackendStub.AuthBackendStub.Build(args).Run();
