/*
 * Names the two kinds of structure metadata candidate: a frame or an outline.
 */
using Dallario.Models;

namespace Dallario;

internal enum EditorStructureMetadataCandidateType
{
    Frame,
    Outline
}
