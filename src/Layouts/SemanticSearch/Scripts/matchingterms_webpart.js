/* MatchingTerms web part: the terms (and synonyms) that match the page's query (k) or what is typed in its input field. */
(function ($) {
    $(function () {
        $(".grasp_matchingterms_webpart").each(function () {
            var part = $(this);
            var settings = JSON.parse(part.find("input[type=hidden]").val());
            var view = part.find(".grasp_matchingterms_view");

            function search(text) {
                if (!text) {
                    return;
                }
                SEMANTICSEARCH.call("searchForTerm", {
                    searchTerm: text, Termstore: settings.termstore, Group: settings.group, TermSet: settings.termSet,
                    Term: settings.term || "", URL: settings.URL, ResultLimit: settings.ResultLimit, ShowOnlyUsedTerms: settings.ShowOnlyUsedTerms
                }, function (html) { view.html(html); }, view[0]);
            }

            SEMANTICSEARCH.bindSearch($, part, search);
        });
    });
})(window.jquery_matchingterms);
