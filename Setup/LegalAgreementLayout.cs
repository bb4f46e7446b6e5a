/*
 * Holds one computed layout of the legal-agreement consent area. It stores rectangles for the
 * user-agreement and privacy-policy links, their glyphs, the toggle and the consent sentence, plus
 * the sentence text and whether the draft sentence fit fully. Every value is set once in the
 * constructor and is read-only afterwards.
 */
using System.Drawing;

internal sealed class LegalAgreementLayout {
    public Rectangle UserAgreementLinkRect { get; private set; }
    public Rectangle PrivacyPolicyLinkRect { get; private set; }
    public Rectangle UserAgreementGlyphRect { get; private set; }
    public Rectangle PrivacyPolicyGlyphRect { get; private set; }
    public Rectangle ToggleRect { get; private set; }
    public Rectangle ConsentSentenceRect { get; private set; }
    public string ConsentSentence { get; private set; }
    public bool DraftSentenceFullyVisible { get; private set; }
    /// <summary>
    /// Stores each argument as given, with no checks on sizes, overlap or a null sentence.
    /// </summary>
    public LegalAgreementLayout(Rectangle userAgreementLinkRect,Rectangle privacyPolicyLinkRect,Rectangle userAgreementGlyphRect,Rectangle privacyPolicyGlyphRect,Rectangle toggleRect,Rectangle consentSentenceRect,string consentSentence,bool draftSentenceFullyVisible) { UserAgreementLinkRect=userAgreementLinkRect;PrivacyPolicyLinkRect=privacyPolicyLinkRect;UserAgreementGlyphRect=userAgreementGlyphRect;PrivacyPolicyGlyphRect=privacyPolicyGlyphRect;ToggleRect=toggleRect;ConsentSentenceRect=consentSentenceRect;ConsentSentence=consentSentence;DraftSentenceFullyVisible=draftSentenceFullyVisible; }
}
