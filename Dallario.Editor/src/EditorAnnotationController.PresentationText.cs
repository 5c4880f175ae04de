/*
 * Builds the user-facing text for the annotation properties overlay and the context-help sidecar.
 * It also keeps the text-editing and motion-duration controls in step with the current selection.
 * Each Build method returns a string chosen from the armed tool, the selection count, the runtime
 * type of the single selected annotation, and whether a motion session is active. Several of them
 * return string.Empty so a section has nothing to show. The Sync methods write view-model
 * properties in a fixed order, and they wrap programmatic assignments in try/finally blocks that
 * raise and then lower a suppression field.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Windows;
using Dallario.Editor.Controls;
using Dallario.Inpainting;
using Dallario.Models;
using Dallario.ViewModels;
using Dallario.Services;

namespace Dallario
{
    internal sealed partial class EditorAnnotationController : IEditorViewportAnnotationInteractionHost, IEditorMotionAnnotationSink
    {
        /// <summary>
        /// Picks the header paragraph for the properties overlay by checking conditions in a fixed
        /// order: the Repair tool first, then the selection count, then an active motion session,
        /// and only then the type of the single selected annotation. For example, with the Text
        /// tool armed, one TextAnnotation selected and no motion session, control reaches the
        /// switch and returns the plain-text label sentence.
        /// </summary>
        private string BuildAnnotationPropertiesDescription()
        {
            // Tested before the selection count, so the Repair text is shown while that tool is
            // armed even when annotations are selected.
            if (Annotation.SelectedTool == AnnotationTool.Repair)
            {
                return "Repair stays in this floating overlay so target mode, brush size, source-region guidance, and apply/cancel remain together while the on-canvas target stays visible.";
            }

            if (_selectedAnnotations.Count == 0)
            {
                return "Annotation Properties stays open as a floating overlay. Select or create an annotation to edit it here.";
            }

            // A multi-selection returns here, so the type switch below only ever describes a
            // single selected annotation.
            if (_selectedAnnotations.Count > 1)
            {
                return "Selection-scoped properties and actions for the current annotation set. Reusable presets stay separate.";
            }

            // Reached only with exactly one annotation selected. During a motion session this
            // frame-annotation text replaces every type-specific sentence below.
            if (_host.ActiveMotionSession is not null && _selectedAnnotation is not null)
            {
                return "Text, style, ordering, and bounded motion-visibility controls for the selected frame annotation.";
            }

            // Arms are tried top to bottom and the first match wins, so the Pixelate-guarded
            // redaction arm must stay above the plain RedactionAnnotation arm. A null
            // _selectedAnnotation matches none of the type patterns and falls to the discard arm.
            return _selectedAnnotation switch
            {
                TextAnnotation => "Text, appearance, and ordering controls for the selected plain-text label.",
                GlyphStampAnnotation => "Glyph variant, appearance, and ordering controls for the selected emoji/glyph stamp.",
                CalloutAnnotation => "Text, callout variant, appearance, and ordering controls for the selected callout.",
                NumberedStepAnnotation => "Variant, appearance, and ordering controls for the selected step marker.",
                RedactionAnnotation redaction when redaction.Style.RedactionEffectKind == RedactionEffectKind.Pixelate => "Pixelation strength, appearance, and ordering controls for the selected redaction object.",
                RedactionAnnotation => "Redaction appearance and ordering controls for the selected redaction object.",
                FloodFillAnnotation => "Appearance and ordering controls for the selected fill annotation.",
                _ => "Appearance, ordering, and lightweight properties for the selected annotation."
            };
        }

        /// <summary>
        /// Only Repair gets its own empty-state wording; every other tool, Select included, shares
        /// the generic sentence.
        /// </summary>
        private string BuildAnnotationPropertiesEmptyStateHint()
        {
            if (Annotation.SelectedTool == AnnotationTool.Repair)
            {
                return "Switch between rectangle and brush here, adjust brush size when brush mode is active, then keep building the repair target directly on the capture before Apply.";
            }

            return "Select one annotation to edit its properties here. The overlay stays open so the next selection can be adjusted in place.";
        }

        /// <summary>
        /// Title for the context-help sidecar, keyed on the armed tool. Only the Select arm and the
        /// discard arm look at the selection. Select changes wording when more than one item is
        /// selected, while the discard arm covers any tool value not listed and changes wording as
        /// soon as anything is selected.
        /// </summary>
        private string BuildAnnotationContextHelpTitle()
        {
            return Annotation.SelectedTool switch
            {
                AnnotationTool.Select => _selectedAnnotations.Count > 1 ? "Adjust the current selection" : "Select and adjust markup",
                AnnotationTool.Pen => "Draw freehand markup",
                AnnotationTool.Rectangle => "Place one rectangle",
                AnnotationTool.Arrow => "Place one arrow",
                AnnotationTool.Text => "Place and edit one text label",
                AnnotationTool.Callout => "Place one callout",
                AnnotationTool.Crop => "Crop the current still",
                AnnotationTool.Repair => "Repair one still region",
                AnnotationTool.ImageAreaSelection => "Copy one selected area",
                AnnotationTool.Magnify => "Place one magnify inset",
                AnnotationTool.GlyphStamp => "Place one glyph stamp",
                AnnotationTool.NumberedStep => "Place one step marker",
                AnnotationTool.Redaction => "Place one redaction region",
                AnnotationTool.Spotlight => "Place one spotlight region",
                AnnotationTool.FloodFill => "Fill one contiguous region",
                AnnotationTool.Eraser => "Erase one markup object",
                _ => _selectedAnnotations.Count > 0 ? "Adjust the current selection" : "Pick markup or selection work"
            };
        }

        /// <summary>
        /// Body text paired with the title above. It uses the same tool keys and the same selection
        /// thresholds: more than one for Select, and more than zero for the discard arm. This keeps
        /// the title and summary consistent for every tool.
        /// </summary>
        private string BuildAnnotationContextHelpSummary()
        {
            return Annotation.SelectedTool switch
            {
                AnnotationTool.Select => _selectedAnnotations.Count > 1
                    ? "The current selection is batch-aware. Move, restyle, or arrange the active set without leaving the capture."
                    : "Use this tool to select existing markup, then move, resize, restyle, or reorder it in place.",
                AnnotationTool.Pen => "Press, drag, and release to commit one freehand stroke on the current capture.",
                AnnotationTool.Rectangle => "Drag on the capture to place a rectangle, then refine its appearance here instead of reopening another surface.",
                AnnotationTool.Arrow => "Drag on the capture to place an arrow, then refine its appearance here once it lands.",
                AnnotationTool.Text => "Drag to place a text label, then keep text editing, preview, apply, and cancel inside this overlay.",
                AnnotationTool.Callout => "Drag to place a callout, then keep text, variant, and appearance changes in this same overlay.",
                AnnotationTool.Crop => "Create one derived still from the current capture. The crop region stays on-canvas while this overlay explains the current contract.",
                AnnotationTool.Repair => "Create one derived still from the current visible image while removing the selected region through inpainting. Rectangle and brush target modes both stay bounded inside this overlay.",
                AnnotationTool.ImageAreaSelection => "Select one rectangular area for copy-only reuse without creating a cropped still.",
                AnnotationTool.Magnify => "Drag to place a magnified inset, then adjust the sampled detail here without changing the inset frame size.",
                AnnotationTool.GlyphStamp => "Drag to place one emoji/glyph stamp, then switch its symbol or appearance here without opening a separate picker surface.",
                AnnotationTool.NumberedStep => "Drag to place a step badge, then switch between number and letter here if the walkthrough needs it.",
                AnnotationTool.Redaction => "Drag to place one redaction region. Pixelation strength and appearance stay in this overlay for the selected object.",
                AnnotationTool.Spotlight => "Drag to place one focus region, then adjust the surrounding dim surface here after placement.",
                AnnotationTool.FloodFill => "Click one contiguous color region to create a filled annotation from the current tolerance.",
                AnnotationTool.Eraser => "Click the markup object under the pointer to erase it immediately from the current still or motion frame.",
                _ => _selectedAnnotations.Count > 0
                    ? "The current selection stays editable here even when no creation tool is armed."
                    : "Choose a tool or select existing markup to see the current interaction contract before more metadata-aware helpers arrive."
            };
        }

        /// <summary>
        /// Unlike the title and summary, the Select arm here switches at more than zero selected,
        /// so a single selection already gets the drag, resize, Delete and Ctrl+D text. Traced for
        /// Select with one annotation selected: the title reads "Select and adjust markup", the
        /// summary gives the single-object sentence, and this method gives the move, resize and
        /// delete hint.
        /// </summary>
        private string BuildAnnotationContextHelpActionHint()
        {
            return Annotation.SelectedTool switch
            {
                AnnotationTool.Select => _selectedAnnotations.Count > 0
                    ? "Drag the current selection to move it. Resize from the visible handles. Delete removes and Ctrl+D duplicates the current selection."
                    : "Click markup on the capture to select it. After selection, drag to move it or use the visible handles to resize it.",
                AnnotationTool.Pen => "Release commits the stroke. Esc cancels the active draft before it lands.",
                AnnotationTool.Rectangle => "Release commits the rectangle. The editor does not add extra rectangle drag modifiers here; adjust the object after placement.",
                AnnotationTool.Arrow => "Release commits the arrow. Use Annotation Properties for styling after placement; no metadata helper is planned for this tool yet.",
                AnnotationTool.Text => "Release commits the label. Apply and Cancel stay in this overlay while text preview remains live.",
                AnnotationTool.Callout => "Release commits the callout. Variant and text stay here after placement; no metadata helper is planned for this tool yet.",
                AnnotationTool.Crop => "Drag or adjust the crop region on canvas, then Apply. Cancel or Esc leaves the current still unchanged.",
                AnnotationTool.Repair => "Drag one rectangle or paint one additive brush target on canvas, optionally constrain the source region, then Apply. Cancel or Esc leaves the current still unchanged.",
                AnnotationTool.ImageAreaSelection => "Drag or adjust the copy area on canvas, then use Copy Selection or Ctrl+C. Cancel or Esc leaves the still unchanged.",
                AnnotationTool.Magnify => "Release commits the inset. Zoom here changes sampled source detail only; the visible inset frame keeps its size.",
                AnnotationTool.GlyphStamp => "Release commits the glyph. Variant changes stay in this overlay after placement; Ctrl+Shift helpers can place the stamp from stored frames when metadata is available.",
                AnnotationTool.NumberedStep => "Release commits the badge. Variant changes stay here after placement instead of opening a second tool surface.",
                AnnotationTool.Redaction => "Release commits the region. Pixel block size appears here for pixelated redactions; Undo cleanly reverts the last change.",
                AnnotationTool.Spotlight => "Release commits the focus region. Use this overlay to tune the frame and dim surface after placement.",
                AnnotationTool.FloodFill => "Each click creates one fill result from the current tolerance. Undo reverts the last fill; the tool does not keep a drag draft.",
                AnnotationTool.Eraser => "The eraser does not stage a drag draft. Each click removes the object directly under the pointer.",
                _ => _selectedAnnotations.Count > 0
                    ? "Selection-scoped actions such as ordering, duplicate, and delete stay here so the current selection can be adjusted without leaving the capture."
                    : "Open this overlay again after selecting markup or a tool if you need the current interaction contract in view."
            };
        }

        /// <summary>
        /// Chooses, for each listed tool, between a Ctrl+Shift helper sentence and a
        /// not-yet-available sentence. The choice depends on whether the capture structure service
        /// reports metadata for the current still capture and the armed tool.
        /// </summary>
        private string BuildAnnotationContextHelpFutureHint()
        {
            // Evaluated once before the switch, so the service is called even for tools whose arm
            // ignores the result.
            var hasToolRelevantMetadata = _captureStructureInteractionService.HasToolRelevantMetadata(_host.CurrentStillCapture, Annotation.SelectedTool);
            // Tools without an arm here, such as Arrow, Callout, ImageAreaSelection, FloodFill and Eraser,
            // get the generic sidecar text whatever the metadata says.
            return Annotation.SelectedTool switch
            {
                AnnotationTool.Select => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to select the most relevant frame under the pointer."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Pen => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored outlines here, then click to promote the highlighted outline into one freehand path."
                    : "Ctrl+Shift outline helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Rectangle => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to place a rectangle from the highlighted frame."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Text => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to place a plain-text label from the highlighted frame."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Crop => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to apply the highlighted frame as the crop region."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Repair => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to seed the repair region from the highlighted frame."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Magnify => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to place a magnify inset from the highlighted frame when enough room remains."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.GlyphStamp => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to place the selected emoji/glyph stamp from the highlighted frame."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.NumberedStep => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to place the step marker at the highlighted frame."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Redaction => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to redact the highlighted frame in one action."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                AnnotationTool.Spotlight => hasToolRelevantMetadata
                    ? "Hold Ctrl+Shift to preview stored frames here, then click to dim everything outside the highlighted frame."
                    : "Ctrl+Shift frame helpers will surface here when compatible capture metadata is available.",
                _ => "This sidecar is where later frame and outline helper hints will surface when capture metadata is available for the active tool."
            };
        }

        /// <summary>
        /// Only text-bearing annotations get a hint; every other type, and no selection, returns an
        /// empty string.
        /// </summary>
        private string BuildAnnotationTextEditingHint()
        {
            return _selectedAnnotation switch
            {
                TextAnnotation => "Edit the label text here. Changes preview live until you apply or cancel them.",
                CalloutAnnotation => "Edit the callout text here. Changes preview live until you apply or cancel them.",
                _ => string.Empty
            };
        }

        private string BuildAnnotationAppearanceEditingHint()
        {
            // A multi-selection returns empty here even when _selectedAnnotation still holds an
            // object, so the per-type wording is never shown for a batch.
            if (_selectedAnnotations.Count != 1 || _selectedAnnotation is null)
            {
                return string.Empty;
            }

            // The first matching arm wins. Types with no arm of their own, such as
            // RectangleAnnotation, get the generic wording.
            return _selectedAnnotation switch
            {
                TextAnnotation => "Adjust the text color and opacity for the selected label here. Geometry still stays on-canvas.",
                GlyphStampAnnotation => "Adjust the selected emoji/glyph stamp color and opacity here while the symbol variant stays in the object-properties section above.",
                CalloutAnnotation => "Adjust the current callout colors, outline weight, and fill here while variant and text stay in this overlay.",
                ArrowAnnotation => "Adjust the current arrow color, line weight, and opacity without switching tools.",
                StrokeAnnotation => "Adjust the current freehand stroke color, line weight, and opacity without switching tools.",
                MagnifyAnnotation => "Adjust the inset frame appearance for the selected magnify annotation here.",
                NumberedStepAnnotation => "Adjust the current step marker appearance here while variant stays in the object-properties section above.",
                SpotlightAnnotation => "Adjust the spotlight frame and dim surface colors here.",
                RedactionAnnotation => "Adjust the current redaction frame and fill appearance here.",
                FloodFillAnnotation => "Adjust the current filled-region appearance here.",
                _ => "Adjust the selected annotation appearance directly here while reusable presets stay separate."
            };
        }

        /// <summary>
        /// The label depends on the redaction effect. A redaction whose effect kind is Pixelate
        /// reads "Pixel block size", while any other redaction, another annotation type, or no
        /// selection reads "Pixel size".
        /// </summary>
        private string BuildRedactionPixelBlockSizeLabel()
        {
            return _selectedAnnotation is RedactionAnnotation redaction && redaction.Style.RedactionEffectKind == RedactionEffectKind.Pixelate
                ? "Pixel block size"
                : "Pixel size";
        }

        /// <summary>
        /// Uses the same Pixelate test as the label above, but returns empty rather than a fallback
        /// sentence when the test fails.
        /// </summary>
        private string BuildRedactionPixelBlockSizeHint()
        {
            return _selectedAnnotation is RedactionAnnotation redaction && redaction.Style.RedactionEffectKind == RedactionEffectKind.Pixelate
                ? "Increase the block size for coarser pixelation. Reduce it for finer detail while staying visibly redacted."
                : string.Empty;
        }

        /// <summary>
        /// Non-empty only when the selected annotation is a MagnifyAnnotation; null or any other
        /// type returns empty.
        /// </summary>
        private string BuildMagnifyZoomHint()
        {
            return _selectedAnnotation is MagnifyAnnotation
                ? "Adjust how strongly the selected inset enlarges its source region without changing the captured source area itself."
                : string.Empty;
        }

        /// <summary>
        /// The stroke, thickness, opacity and fill label builders all switch on the selected
        /// annotation's runtime type and fall back to a generic label for null or unlisted types.
        /// The stroke colour and stroke opacity builders list the same eleven types in the same
        /// order. Each opacity label reuses the subject of its colour label, so the two rows read
        /// as a pair.
        /// </summary>
        private string BuildAnnotationAppearanceStrokeColorLabel()
        {
            return _selectedAnnotation switch
            {
                TextAnnotation => "Text color",
                GlyphStampAnnotation => "Glyph color",
                CalloutAnnotation => "Text / border",
                ArrowAnnotation => "Arrow color",
                StrokeAnnotation => "Stroke color",
                MagnifyAnnotation => "Frame color",
                NumberedStepAnnotation => "Accent color",
                SpotlightAnnotation => "Frame color",
                RedactionAnnotation => "Mask color",
                FloodFillAnnotation => "Fill color",
                RectangleAnnotation => "Border color",
                _ => "Stroke"
            };
        }

        /// <summary>
        /// Text, glyph and flood-fill annotations have no arm here and get the generic "Width", as
        /// does a null selection.
        /// </summary>
        private string BuildAnnotationAppearanceStrokeThicknessLabel()
        {
            return _selectedAnnotation switch
            {
                ArrowAnnotation => "Arrow width",
                StrokeAnnotation => "Stroke width",
                MagnifyAnnotation => "Frame width",
                SpotlightAnnotation => "Frame width",
                RectangleAnnotation => "Border width",
                CalloutAnnotation => "Border width",
                NumberedStepAnnotation => "Outline width",
                RedactionAnnotation => "Mask width",
                _ => "Width"
            };
        }

        /// <summary>
        /// Mirrors the stroke colour builder arm for arm. With CalloutAnnotation selected, the two
        /// rows read "Text / border" and "Text / border opacity".
        /// </summary>
        private string BuildAnnotationAppearanceStrokeOpacityLabel()
        {
            return _selectedAnnotation switch
            {
                TextAnnotation => "Text opacity",
                GlyphStampAnnotation => "Glyph opacity",
                CalloutAnnotation => "Text / border opacity",
                ArrowAnnotation => "Arrow opacity",
                StrokeAnnotation => "Stroke opacity",
                MagnifyAnnotation => "Frame opacity",
                NumberedStepAnnotation => "Accent opacity",
                SpotlightAnnotation => "Frame opacity",
                RedactionAnnotation => "Mask opacity",
                FloodFillAnnotation => "Fill opacity",
                RectangleAnnotation => "Border opacity",
                _ => "Opacity"
            };
        }

        /// <summary>
        /// Six types get an explicit fill toggle label, although the RectangleAnnotation arm
        /// returns the same text as the discard arm.
        /// </summary>
        private string BuildAnnotationAppearanceFillToggleLabel()
        {
            return _selectedAnnotation switch
            {
                CalloutAnnotation => "Use background color",
                NumberedStepAnnotation => "Use badge fill",
                SpotlightAnnotation => "Use dim surface",
                RedactionAnnotation => "Use mask fill",
                FloodFillAnnotation => "Use filled region color",
                RectangleAnnotation => "Use fill color",
                _ => "Use fill color"
            };
        }

        /// <summary>
        /// Covers the same six types as the fill toggle, so one selected type gets a consistent set
        /// of three fill labels. For example, a SpotlightAnnotation shows "Use dim surface", "Dim
        /// surface" and "Dim opacity".
        /// </summary>
        private string BuildAnnotationAppearanceFillColorLabel()
        {
            return _selectedAnnotation switch
            {
                CalloutAnnotation => "Background",
                NumberedStepAnnotation => "Badge fill",
                SpotlightAnnotation => "Dim surface",
                RedactionAnnotation => "Mask fill",
                FloodFillAnnotation => "Fill color",
                RectangleAnnotation => "Fill",
                _ => "Fill"
            };
        }

        /// <summary>
        /// The FloodFillAnnotation and RectangleAnnotation arms return the same "Fill opacity" text
        /// as the discard arm.
        /// </summary>
        private string BuildAnnotationAppearanceFillOpacityLabel()
        {
            return _selectedAnnotation switch
            {
                CalloutAnnotation => "Background opacity",
                NumberedStepAnnotation => "Badge opacity",
                SpotlightAnnotation => "Dim opacity",
                RedactionAnnotation => "Mask opacity",
                FloodFillAnnotation => "Fill opacity",
                RectangleAnnotation => "Fill opacity",
                _ => "Fill opacity"
            };
        }

        /// <summary>
        /// Uses the same condition that SyncMotionAnnotationDurationEditingState uses to enable the
        /// duration control, so this hint appears exactly when that control is editable.
        /// </summary>
        private string BuildMotionAnnotationDurationHint()
        {
            if (_host.ActiveMotionSession is null || _selectedAnnotation is null)
            {
                return string.Empty;
            }

            return "Keep this markup visible after its anchor frame. It appears immediately, then fades during the final second.";
        }

        /// <summary>
        /// The &lt;= 0 arm covers an empty selection; counts of two or more take the discard arm.
        /// </summary>
        private string BuildAnnotationSelectionActionsDescription()
        {
            return _selectedAnnotations.Count switch
            {
                <= 0 => "Selection actions appear here once you select an annotation.",
                1 => "Copy or paste style, change ordering, duplicate, or delete the selected annotation here.",
                _ => "Ordering plus duplicate/delete actions stay here for the current selection."
            };
        }

        /// <summary>
        /// An edit is pending when a committed text annotation is recorded and the draft differs
        /// from that annotation's current text as returned by the interaction service.
        /// </summary>
        private bool HasPendingAnnotationTextEdit()
        {
            // No recorded annotation means the last synced selection could not edit text, so
            // nothing can be pending.
            if (_annotationTextEditCommittedAnnotation is null)
            {
                return false;
            }

            // Ordinal comparison treats case differences as changes. With committed text "Hello",
            // a draft of "hello" counts as pending, while retyping "Hello" exactly does not.
            return !string.Equals(
                Annotation.AnnotationTextDraft,
                _annotationInteractionService.GetAnnotationText(_annotationTextEditCommittedAnnotation),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Nulls the preview annotation and its source together, so a preview built for the
        /// previous selection is not left on the view model after a sync.
        /// </summary>
        private void ClearAnnotationTextPreview()
        {
            Annotation.SelectionPreviewAnnotation = null;
            Annotation.AnnotationTextPreviewSource = null;
        }

        /// <summary>
        /// Writes the draft with _suppressAnnotationTextDraftSync raised, which marks the
        /// assignment as coming from the controller rather than from typing. The finally block
        /// lowers the flag even if the setter throws, so a failed write cannot leave later edits
        /// suppressed.
        /// </summary>
        private void SetAnnotationTextDraft(string text)
        {
            _suppressAnnotationTextDraftSync = true;
            try
            {
                Annotation.AnnotationTextDraft = text;
            }
            finally
            {
                _suppressAnnotationTextDraftSync = false;
            }
        }

        /// <summary>
        /// Apply and Cancel are enabled and disabled together. Both need text editing to be allowed
        /// and the draft to differ from the committed text.
        /// </summary>
        private void UpdateAnnotationTextEditingActions()
        {
            var hasPendingEdit = HasPendingAnnotationTextEdit();
            Annotation.CanApplyAnnotationTextEdit = Annotation.CanEditAnnotationText && hasPendingEdit;
            Annotation.CanCancelAnnotationTextEdit = Annotation.CanEditAnnotationText && hasPendingEdit;
        }

        /// <summary>
        /// Brings the text-editing state in line with a new selection view state, and the order of
        /// steps matters. The committed annotation is recorded first because the pending check
        /// reads it. The preview is then cleared and the draft replaced, and the action flags are
        /// recomputed last from both. For example, if state.CanEditAnnotationText is false, the
        /// committed annotation becomes null, the pending check returns false, and Apply and Cancel
        /// both end up disabled.
        /// </summary>
        private void SyncAnnotationTextEditingState(EditorAnnotationSelectionViewState state)
        {
            // The state's SelectedAnnotation is recorded only when that state allows text editing;
            // otherwise it is ignored here.
            _annotationTextEditCommittedAnnotation = state.CanEditAnnotationText ? state.SelectedAnnotation : null;
            ClearAnnotationTextPreview();
            SetAnnotationTextDraft(state.AnnotationTextDraft);
            UpdateAnnotationTextEditingActions();
        }

        /// <summary>
        /// Enables the motion duration picker and selects the option that matches how long the
        /// selected annotation stays visible from the active motion frame.
        /// </summary>
        private void SyncMotionAnnotationDurationEditingState()
        {
            // Editing needs both an active motion session and a selected annotation. Without
            // either, selectedDuration stays null and the picker's selection is cleared.
            var canEditMotionAnnotation = _host.ActiveMotionSession is not null && _selectedAnnotation is not null;
            Annotation.CanEditMotionAnnotationDuration = canEditMotionAnnotation;

            MotionAnnotationDurationOption? selectedDuration = null;
            if (canEditMotionAnnotation && _selectedAnnotation is not null)
            {
                // The lookup uses the active frame index together with the selected annotation. A
                // result without a value skips matching and leaves selectedDuration null.
                var visibleDuration = _motionMarkupSessionService.GetFrameAnnotationVisibleDurationSeconds(
                    _host.ActiveMotionFrameIndex,
                    _selectedAnnotation);
                if (visibleDuration.HasValue)
                {
                    var matchingDuration = visibleDuration.GetValueOrDefault();
                    // Options match within 0.001 seconds rather than by exact equality. If the
                    // options offered 1, 2 and 3 seconds, a visible duration of 2.0004 selects the
                    // 2-second option, while 2.5 matches none of them and FirstOrDefault returns
                    // its default.
                    selectedDuration = Annotation.MotionAnnotationDurationOptions.FirstOrDefault(option =>
                        Math.Abs(option.Seconds - matchingDuration) < 0.001);
                }
            }

            // The picker selection is written with
            // _suppressMotionAnnotationDurationSelectionHandling raised, so this programmatic
            // assignment is flagged apart from a user pick. The finally block lowers the flag even
            // if the setter throws.
            _suppressMotionAnnotationDurationSelectionHandling = true;
            try
            {
                Annotation.SelectedMotionAnnotationDurationOption = selectedDuration;
            }
            finally
            {
                _suppressMotionAnnotationDurationSelectionHandling = false;
            }
        }

    }
}
