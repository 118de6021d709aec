/* Term tooltips: hovering a term link (termStoreName, termId attributes) shows its term set, group, description,
   parent terms and synonyms. */
(function ($) {
    function row(label, value) {
        return value ? "<div><b>" + label + ":</b> " + $("<span/>").text(value).html() + "</div>" : "";
    }

    $(document).on("mouseover", "a[termId]", function (event) {
        var link = $(this);
        link.qtip({
            overwrite: false,
            content: {
                text: function (e, api) {
                    SEMANTICSEARCH.call("getTermTooltip", { termStoreName: link.attr("termStoreName"), termId: link.attr("termId") }, function (answer) {
                        if (!answer) {
                            api.set("content.text", link.text());
                            return;
                        }
                        var data = JSON.parse(answer);
                        var lang = SEMANTICSEARCH.lang;
                        api.set("content.text", "<div class=\"grasp_term_tooltip\">" +
                            row(lang.sems_termset, data.termSetName) + row(lang.sems_group, data.groupName) +
                            (data.description ? "<p>" + $("<span/>").text(data.description).html() + "</p>" : "") +
                            row(data.parentLabels.length > 1 ? lang.sems_parent_terms : lang.sems_parent_term, data.parentLabels.join(", ")) +
                            row(lang.sems_synonyms, data.otherLabels.join(", ")) + "</div>");
                    });
                    return "\u2026";
                }
            },
            show: { event: event.type, ready: true },
            hide: { event: "mouseleave" }
        }, event);
    });
})(jQuery);
