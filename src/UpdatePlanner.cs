/*
 * Builds an update plan for a compose file by checking every image it references against the
 * chosen targets, and rewrites the tags that should change. Each image is either skipped with a
 * reason, blocked, recorded as pinned, or becomes an edit paired with an ImageChange. The checks
 * run in a fixed order: service selection, variable tag, digest, service tag or pin, repo tag,
 * already current, then downgrade. The edits are applied to the parsed content only after every
 * image has been checked. A Core Hub warning is then put ahead of the per-image warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    // =====================================================================
    // UpdatePlanner. Turns "which image should run" into compose text.
    //
    // Tags are replaced at the offsets ComposeDoc found them at, in the
    // content ComposeDoc was parsed from.
    // =====================================================================
    public static class UpdatePlanner
    {
        public static UpdatePlan Build(string composeContent, PlanTargets targets)
        {
            ComposeDoc doc = ComposeDoc.Parse(composeContent);
            UpdatePlan plan = new UpdatePlan();
            // Both texts start equal, so a plan with no edits leaves NewContent the same as
            // OldContent.
            plan.OldContent = doc.Content;
            plan.NewContent = doc.Content;
            plan.From = targets.From;
            plan.To = targets.To;
            plan.Variant = targets.Variant;
            // The expected services come from the whole document, not only from the selected
            // services.
            plan.ExpectedServices = doc.RunnableServices;

            List<KeyValuePair<ComposeImage, string>> edits = new List<KeyValuePair<ComposeImage, string>>();
            foreach (ComposeImage image in doc.Images)
            {
                string normal = image.NormalRepo;
                // With service "web" and ref "repo:1.0" the label reads "web: repo:1.0"; with no
                // service it is just the ref.
                string label = (image.Service.Length > 0 ? image.Service + ": " : "") + image.Ref;

                // A null OnlyServices selects every image; when a list is given, an image without
                // a service is kept only if the list holds the empty string.
                if (targets.OnlyServices != null && !targets.OnlyServices.Contains(image.Service))
                {
                    plan.Untouched.Add(label + " (not selected)");
                    continue;
                }
                ImageKind kind;
                // A kind given for the repo takes precedence; otherwise the repo is classified
                // without extra input.
                if (!targets.KindByRepo.TryGetValue(normal, out kind)) kind = ImageClassifier.Classify(normal, null);
                // Here "known" only affects whether a warning is raised and how the skip reason is
                // worded.
                bool known = ImageClassifier.MoloName(normal).Length > 0;

                // The variable and digest checks come before any tag lookup, so these images are
                // never edited, even when a tag was chosen for their service.
                if (image.HasVariable)
                {
                    if (known)
                        plan.Warnings.Add(label + ": the image tag uses a variable, so it was not changed. Set the version in the compose file if it should be updated.");
                    plan.Untouched.Add(label + " (variable tag)");
                    continue;
                }
                if (image.HasDigest)
                {
                    if (known) plan.Warnings.Add(label + ": the image is pinned by digest, so it was not changed.");
                    plan.Untouched.Add(label + " (pinned by digest)");
                    continue;
                }

                // A target tag is looked up per service first, then per image.
                string newTag = null;
                // The short-circuit leaves newTag null for images without a service; the lookup
                // result is reused below to decide pins and downgrades.
                bool svcKnown = image.Service.Length > 0 && targets.TagByService.TryGetValue(image.Service, out newTag);

                // A pinned service keeps its tag unless a tag was chosen
                // for that service itself.
                if (!svcKnown && image.Service.Length > 0)
                {
                    PinEntry pin;
                    // A pin is only checked when no tag was chosen for the service, so an explicit
                    // service tag overrides the pin.
                    if (targets.Pinned.TryGetValue(image.Service, out pin))
                    {
                        plan.Pinned.Add(new PinnedImage
                        {
                            Service = image.Service,
                            Repo = image.Repo,
                            PinnedTag = pin.Tag,
                            CurrentTag = image.Tag,
                        });
                        plan.Untouched.Add(label + " (pinned)");
                        // The pinned image is listed either way; the warning is added only when
                        // the compose tag has drifted from the pin.
                        if (pin.Tag != image.Tag)
                            plan.Warnings.Add(image.Service + " is pinned to " + pin.Tag
                                + " but the compose file has " + image.Tag
                                + ": it was left as it is. Pin it again, or unpin it, to settle it.");
                        continue;
                    }
                }

                // When the service lookup succeeded, this repo lookup is skipped and the service's
                // tag stands.
                if (!svcKnown && !targets.TagByRepo.TryGetValue(normal, out newTag))
                {
                    plan.Untouched.Add(label + (known ? " (no new image)" : " (not a CALVEBEX image)"));
                    continue;
                }
                // Exact ordinal comparison: a tag that differs only in spelling still counts as a
                // change.
                if (newTag == image.Tag)
                {
                    plan.Untouched.Add(label + " (already current)");
                    continue;
                }

                bool movesBack = false;
                if (kind == ImageKind.CoreHub)
                {
                    // Core Hub only moves forward, unless a downgrade is
                    // allowed for this service.
                    GsVersion from = GsVersion.FromTag(image.Tag);
                    GsVersion to = GsVersion.FromTag(newTag);
                    // If either tag does not parse as a version, no downgrade check runs and the
                    // change goes ahead.
                    if (from != null && to != null && to < from)
                    {
                        // Only a tag chosen for this service, together with AllowDowngrade, may
                        // move Core Hub back. A repo-level tag that is older becomes a blocker.
                        if (svcKnown && targets.AllowDowngrade) { movesBack = true; }
                        else
                        {
                            plan.Blockers.Add(new PlanBlocker
                            {
                                Error = UpdateErrors.Downgrade,
                                Image = normal,
                                Message = normal + " would go from " + (from == null ? null : from.ToString())
                                          + " to " + (to == null ? null : to.ToString()) + ", an older version.",
                            });
                            continue;
                        }
                    }
                }
                else
                {
                    int cmp;
                    // An empty installed tag skips the comparison. When the new tag is lower, a
                    // service-chosen tag with AllowDowngrade is applied, a service-chosen tag
                    // without it blocks, and a repo-level tag is only warned about and left as is.
                    if (image.Tag.Length > 0 && GsVersion.TryCompareLoose(newTag, image.Tag, out cmp) && cmp < 0)
                    {
                        // Less than the installed tag, compared numerically.
                        if (svcKnown && targets.AllowDowngrade)
                        {
                            movesBack = true;
                        }
                        else if (svcKnown)
                        {
                            plan.Blockers.Add(new PlanBlocker
                            {
                                Error = UpdateErrors.Downgrade,
                                Image = normal,
                                Message = label + ": " + newTag + " is older than the installed tag " + image.Tag + ".",
                            });
                            continue;
                        }
                        else
                        {
                            plan.Warnings.Add(label + ": " + newTag + " is older than the installed tag, so it was not changed.");
                            plan.Untouched.Add(label + " (newer already installed)");
                            continue;
                        }
                    }
                }

                // The edit and the ImageChange are added together, so each listed change has
                // exactly one matching text edit.
                edits.Add(new KeyValuePair<ComposeImage, string>(image, newTag));
                plan.Changes.Add(new ImageChange
                {
                    Service = image.Service,
                    Repo = image.Repo,
                    OldTag = image.Tag,
                    NewTag = newTag,
                    Kind = kind,
                    Downgrade = movesBack,
                });
            }

            // Apply from the highest offset down, so replacing one tag never
            // moves the offset of a later one.
            if (edits.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(doc.Content);
                // For example, with edits at offsets 10 and 40, replacing at 40 first keeps offset
                // 10 pointing at the right text.
                foreach (KeyValuePair<ComposeImage, string> e in edits.OrderByDescending(delegate(KeyValuePair<ComposeImage, string> x)
                {
                    return x.Key.Index;
                }))
                {
                    ComposeImage im = e.Key;
                    // The span from Index over Length is replaced with Repo, a colon and the new
                    // tag. The repo is written back as stored, not in its normalized form.
                    sb.Remove(im.Index, im.Length);
                    sb.Insert(im.Index, im.Repo + ":" + e.Value);
                }
                plan.NewContent = sb.ToString();
            }

            // Only one of the two Core Hub warnings is added; a downgrade takes precedence over a
            // forward change.
            if (plan.DowngradesCoreHub)
            {
                // Put first, so the operator reads it before the other warnings.
                plan.Warnings.Insert(0, "Core Hub goes back to an older version. Its data migration is one-way: data written by the newer version may not be readable by the older one, and Core Hub may not start. Core Hub's data folder is copied to the update backup folder first; restoring that copy is the only way back to the data as it is now.");
            }
            else if (plan.ChangesCoreHub)
            {
                plan.Warnings.Insert(0, "Core Hub migrates its database when it starts with a newer version, and that migration is one-way. If the update is rolled back, only the images and the compose file are restored; Core Hub keeps its own .bak copies of its data. Back up the data folder first if you need to be able to return to the old version.");
            }
            // Blockers do not stop the loop or the rewrite: NewContent still holds every allowed
            // edit, so the caller must check Blockers itself.
            return plan;
        }
    }
}
