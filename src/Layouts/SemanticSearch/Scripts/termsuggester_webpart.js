/* TermSuggester web part: suggests term names while the user types; choosing one goes to the URL template with it.
   The hidden term field holds the configured term's GUID, while getTermNames looks its term up by label: the label
   comes from getTermNamesByIds first. */
(function ($) {
    var EMPTY = "00000000-0000-0000-0000-000000000000";

    $(function () {
        $(".grasp_term_suggest").each(function () {
            var part = $(this);
            function field(name) { return part.find("input[id$=grasp_term_suggest_" + name + "]").val(); }
            var input = part.find(".grasp_term_suggest_input");
            var error = part.find("span[id$=grasp_term_suggest_error_label]")[0];
            var termLabel = "";

            input.autocomplete({
                source: function (request, response) {
                    SEMANTICSEARCH.call("getTermNames", {
                        termStoreId: field("termstore"), groupId: field("group"), termSetId: field("termset"), term: termLabel, substring: request.term
                    }, function (answer) {
                        var terms = JSON.parse(answer).slice(0, parseInt(field("limit"), 10) || 20);
                        response($.map(terms, function (x) { return { label: x.termName, value: x.termLabel }; }));
                    }, error);
                },
                select: function (e, ui) {
                    var label = encodeURIComponent(ui.item.value);
                    window.location.href = field("url_template").split("{{$searchTerm}}").join(label).split("{{$termLabel}}").join(label)
                        .split("{{$termGUID}}").join("").split("{{$termURI}}").join("");
                }
            });

            var term = field("term");
            if (term && term !== EMPTY) {
                SEMANTICSEARCH.call("getTermNamesByIds", { termIds: term }, function (answer) { termLabel = JSON.parse(answer)[term] || ""; }, error);
            }
        });
    });
})(window.jquery_termsuggester);
