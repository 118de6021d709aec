/* TreeRefiner web part: per refiner, a taxonomy tree of the terms that tag the results of the page's query, with their
   counts. Clicking a node (or, for a multi-select refiner, checking nodes and Apply) refines the page through the URL
   fragment; Clear removes the refinement. */
(function ($) {
    function load(part) {
        var span = part.find(".grasp_tree_refiner > span").first();
        var attr = function (name) { return span.attr(name) || ""; };
        var loader = part.find("img[id^=ajax_loader_]").show();
        SEMANTICSEARCH.call("getHTMLFacetTree", {
            searchstring: $.url().param("k") || "", useDefaultConfiguration: attr("useDefaultConfig"), numOfResults: attr("numOfResults"),
            accuracyIndex: attr("accuracyIndex"), refinersUsed: attr("refinersUsed"), webpartWidth: attr("webpartWidth"),
            refinerLabelsUsed: attr("refinerLabelsUsed"), extraQueryConstraints: attr("extraQueryConstraints"),
            showSelectedFacets: attr("showSelectedFacets"), locationInternalName: attr("location"), searchProxyId: attr("searchProxyId"),
            termstoreId: attr("termstoreId"), expandTree: attr("expandtree")
        }, function (html) {
            loader.hide();
            part.find(".grasp_tree_refiner").replaceWith(html);
            var refiner = part.find(".grasp_tree_refiner");
            var settings = refiner.children("span").first();
            var facets = JSON.parse(settings.text() || "{}");
            var multi = {};
            $.each((settings.attr("refinersUsed") || "").split("|"), function (i, x) { multi[x.split("=")[0]] = x.split("=")[1] !== "DEFAULT"; });
            $.each(facets, function (property, nodes) {
                buildTree(part, refiner, settings.attr("termstoreId"), property, nodes, multi[property], settings.attr("expandtree") === "True");
            });
            showSelected(refiner);
        }, part.find(".grasp_tree_refiner")[0]);
    }

    function buildTree(part, refiner, termStoreId, property, facets, multiselect, expand) {
        SEMANTICSEARCH.call("getFacetTree", { termStoreId: termStoreId, termIds: Object.keys(facets).join(",") }, function (answer) {
            var selected = selectedIds(property);
            function convert(node) {
                var facet = facets[node.termGuid];
                node.title = node.title + (facet ? " (" + facet.Count + ")" : "");
                node.expand = expand;
                node.select = selected.indexOf(node.termGuid) >= 0;
                node.addClass = node.select ? "grasp_treerefiner_selected" : "";
                $.each(node.children || [], function (i, child) { convert(child); });
            }
            var root = JSON.parse(answer);
            $.each(root.children, function (i, node) { convert(node); });
            var element = refiner.find(".grasp_term_tree_view_dynatree_" + property);
            element.dynatree({
                children: root.children,
                checkbox: multiselect,
                onActivate: function (node) {
                    if (!multiselect) {
                        SEMANTICSEARCH.refine(property, ["GP0|#" + node.data.termGuid]);
                    }
                }
            });
            refiner.find("#grasp_term_tree_view_apply_" + property).attr("href", "#").click(function (e) {
                e.preventDefault();
                SEMANTICSEARCH.refine(property, $.map(element.dynatree("getTree").getSelectedNodes(), function (n) { return "GP0|#" + n.data.termGuid; }), "or");
            });
            refiner.find("#grasp_term_tree_view_clear_" + property).attr("href", "#").click(function (e) {
                e.preventDefault();
                SEMANTICSEARCH.refine(property, []);
            });
        }, refiner[0]);
    }

    function selectedIds(property) {
        var ids = [];
        $.each(SEMANTICSEARCH.getState().r, function (i, r) {
            if (r.n === property) {
                ids = ids.concat($.map(r.t, function (t) { return SEMANTICSEARCH.termId(SEMANTICSEARCH.tokenValue(t)); }));
            }
        });
        return ids;
    }

    /* The refinements now applied, each removable. */
    function showSelected(refiner) {
        var list = refiner.find(".grasp_treerefiner_selectedfacettes").empty();
        $.each(SEMANTICSEARCH.getState().r, function (i, r) {
            var li = $("<li/>").text(r.n + ": ").appendTo(list);
            li.append($("<span class='grasp_treerefiner_selectedfacette'/>").text($.map(r.t, SEMANTICSEARCH.tokenValue).join(", ")));
            $("<a href='#'> \u2715</a>").appendTo(li).click(function (e) {
                e.preventDefault();
                SEMANTICSEARCH.refine(r.n, []);
            });
            var ids = $.grep($.map(r.t, function (t) { return SEMANTICSEARCH.termId(SEMANTICSEARCH.tokenValue(t)); }), function (id, k) {
                return $.inArray(id, $.map(r.t, function (t) { return SEMANTICSEARCH.termId(SEMANTICSEARCH.tokenValue(t)); })) === k;
            });
            SEMANTICSEARCH.call("getTermNamesByIds", { termIds: ids.join(",") },
                function (answer) { li.find(".grasp_treerefiner_selectedfacette").text($.map(JSON.parse(answer), function (name) { return name; }).join(", ")); });
        });
    }

    $(function () {
        $(".grasp_treerefiner_outer").each(function () {
            var part = $(this);
            load(part);
            $(window).on("hashchange", function () { load(part); });
        });
    });
})(window.jquery_treerefiner);
