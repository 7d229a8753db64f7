/*
 * Tests strong-name signing during optimization with the sn tool at SnTool. The first test creates
 * a key pair and signs Lib through OptimizeUI. It then verifies the signature with sn and checks
 * that App's reference to Lib carries Lib's new public key token. The second test covers the
 * failures: a missing key file, a missing tool, and a key file that sn cannot read.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using C1.Silverlight.XapOptimizer.Analysis;
using C1.Silverlight.XapOptimizer.Exceptions;
using C1.Silverlight.XapOptimizer.Signing;
using C1.Silverlight.XapOptimizer.UI;
using Mono.Cecil;
using Xunit;

namespace XapOptimizer.Tests
{
    /// <summary>
    /// Runs the strong name tool that .ci/run installs (Mono's sn).
    /// </summary>
    public class SigningTests
    {
        /// <summary>
        /// Every test here assumes a tool exists at this fixed path.
        /// </summary>
        private const string SnTool = "/usr/bin/sn";

        [Fact]
        public void OptimizationSignsTheChosenAssemblyAndUpdatesItsReferences()
        {
            using (var package = new TestPackage())
            {
                var key = Path.Combine(package.Folder, "key.snk");
                var manager = new SigningManager(new SigningOptions { SnToolPath = SnTool });
                Assert.True(SigningManager.ValidateSnExe(SnTool));
                Assert.True(manager.CreateStrongNameKeyPair(key));

                var optimizer = new XapOptimizerUI(package.XapPath);
                var context = optimizer.Analyze();
                var signing = Signing(key);
                var result = DependencyHelper.OptimizeUI(context, null, signing, optimizer._assemblies, new ProgressHelper());

                // Entries are key path;assembly name. App, whose signing is left off, is reported
                // with N/A in place of a key path.
                Assert.Equal(new[] { "N/A;App", key + ";Lib" }, result.SignedAssemblies);
                var libPath = Path.Combine(optimizer.TemporaryStore, "XAP", "Lib.dll");
                // With sn, -v verifies the signature and -q suppresses output, so exit code 0
                // means Lib's signature checks out.
                var verify = Process.Start(new ProcessStartInfo(SnTool, "-q -v " + libPath) { RedirectStandardOutput = true });
                verify.WaitForExit();
                Assert.Equal(0, verify.ExitCode);

                // Cecil computes PublicKeyToken from the assigned public key, so this is the token
                // Lib must have after signing with key.snk.
                var expected = new AssemblyNameDefinition("Key", null) { PublicKey = manager.GetPublicKey(key) }.PublicKeyToken;
                Assert.Equal(expected, AssemblyDefinition.ReadAssembly(libPath).Name.PublicKeyToken);
                var app = AssemblyDefinition.ReadAssembly(Path.Combine(optimizer.TemporaryStore, "XAP", "App.dll"));
                // App's reference must carry the same token, or it would not match the re-signed
                // Lib.
                Assert.Equal(expected, app.MainModule.AssemblyReferences.Single(r => r.Name == "Lib").PublicKeyToken);
                optimizer.CleanUp();
            }
        }

        [Fact]
        public void MissingKeyFileOrToolFails()
        {
            using (var package = new TestPackage())
            {
                var optimizer = new XapOptimizerUI(package.XapPath);
                var context = optimizer.Analyze();
                // A relative path that does not exist must fail with SnkDoesNotExist.
                var missingKey = Assert.Throws<OptimizationException>(() => DependencyHelper.OptimizeUI(context, null, Signing("missing.snk"), optimizer._assemblies, new ProgressHelper()));
                Assert.Equal(OptimizationException.ErrorCode.SnkDoesNotExist, missingKey.Code);

                var key = Path.Combine(package.Folder, "key.snk");
                // An empty file passes the existence check, so the next failure expected is the
                // missing tool, pointed at a path in the package folder.
                File.WriteAllText(key, "");
                var signing = Signing(key);
                signing.SnToolPath = Path.Combine(package.Folder, "sn");
                var missingTool = Assert.Throws<OptimizationException>(() => DependencyHelper.OptimizeUI(context, null, signing, optimizer._assemblies, new ProgressHelper()));
                Assert.Equal(OptimizationException.ErrorCode.CannotFindSnTool, missingTool.Code);

                // sn itself rejects the empty key file, and the exception carries sn's nonzero
                // exit code.
                var badKey = Assert.Throws<SigningManager.SnkToolErrorException>(() => new SigningManager(new SigningOptions { SnToolPath = SnTool }).GetPublicKey(key));
                Assert.NotEqual(0, badKey.ExitCode);
                optimizer.CleanUp();
            }
        }

        /// <summary>
        /// Builds a context that signs Lib with the given key and lists App with signing off.
        /// </summary>
        private static SigningContext Signing(string key)
        {
            var signing = new SigningContext { EnableSigning = true, SnToolPath = SnTool };
            signing.SigningDetails.Add(new SigningDetails { AssemblyName = "Lib", SnkFilePath = key, EnableSigning = true });
            signing.SigningDetails.Add(new SigningDetails { AssemblyName = "App" });
            return signing;
        }
    }
}
