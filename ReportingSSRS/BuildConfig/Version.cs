/*
 * Holds the build's semantic version and build number as a compile-time constant.
 */
using System;

namespace BuildConfig
{
    public class Version
    {
        public const String semver = "15.5.4 (build 16464)";
    }
}
