/* RelatedTerms web part: the terms related to the terms that match the page's query (k) or what is typed in its input field. */
(function ($) {
    $(function () {
        $(".grasp_relatedterms_webpart").each(function () {
            var part = $(this);
            var settings = JSON.parse(part.find("input[type=hidden]").val());
            var view = part.find(".grasp_relatedterms_view");

            function search(text) {
                if (!text) {
                    return;
                }
                SEMANTICSEARCH.call("searchRelatedForTerms", {
                    substring: text, Termstore: settings.Termstore, Group: settings.Group, TermSet: settings.TermSet,
                    Term: settings.Term || "", URL: settings.URL, ResultLimit: settings.ResultLimit
                }, function (html) { view.html(html); }, view[0]);
            }

            SEMANTICSEARCH.bindSearch($, part, search);
        });
    });
})(window.jquery_relatedterms);
