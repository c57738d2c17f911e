/*
 * Internal enumeration with three values: HTML, Avatar and Scribble.
 */
using smnetjs;
using CallistoScript.Objects;

namespace CallistoScript
{
    enum JSHttpType
    {
        HTML,
        Avatar,
        Scribble
    }
}
