/* Semantic Search: calls of the AJAX page and the refinements in the search page's URL fragment
   (#Default={"k":...,"r":[{"n":property,"t":["\"token\""],"o":"or"|"and"}]}, as SharePoint 2013 writes it). */
var SEMANTICSEARCH = window.SEMANTICSEARCH || {};

SEMANTICSEARCH.ajaxUrl = "/_layouts/15/SemanticSearch/SemanticSearchAjax.aspx/";

/* Posts args as JSON to the web method and hands its answer (d) to success; an error answer is shown in errorTarget. */
SEMANTICSEARCH.call = function (method, args, success, errorTarget) {
    var xhr = new XMLHttpRequest();
    xhr.open("POST", SEMANTICSEARCH.ajaxUrl + method);
    xhr.setRequestHeader("Content-Type", "application/json; charset=utf-8");
    xhr.onload = function () {
        var answer, error = null;
        try {
            answer = JSON.parse(xhr.responseText).d;
            if (typeof answer === "string" && answer.charAt(0) === "{" && JSON.parse(answer).status === "error") {
                error = JSON.parse(answer);
            }
        } catch (e) {
            error = { message: "HTTP " + xhr.status, error_summary: method };
        }
        if (error === null && xhr.status === 200) {
            success(answer);
        } else if (errorTarget) {
            errorTarget.innerHTML = "";
            var span = document.createElement("span");
            span.className = "grasp_error";
            span.textContent = error.message + " (" + error.error_summary + ")";
            errorTarget.appendChild(span);
        }
    };
    xhr.send(JSON.stringify(args));
};

/* The search state of the URL fragment: {k: query, r: [refinements]}. */
SEMANTICSEARCH.getState = function () {
    var hash = decodeURIComponent(window.location.hash.replace(/^#/, ""));
    var start = hash.indexOf("{");
    var state = {};
    try { state = start < 0 ? {} : JSON.parse(hash.substring(start)); } catch (e) { state = {}; }
    state.r = state.r || [];
    return state;
};

SEMANTICSEARCH.setState = function (state) {
    window.location.hash = "Default=" + encodeURIComponent(JSON.stringify(state));
};

/* The values of a refinement token ("\"GP0|#<guid>\"" -> "GP0|#<guid>"). */
SEMANTICSEARCH.tokenValue = function (token) {
    return token.replace(/^"|"$/g, "");
};

/* Refines the property by the values (replacing its former refinement); no values removes it. */
SEMANTICSEARCH.refine = function (property, values, op) {
    var state = SEMANTICSEARCH.getState();
    state.r = state.r.filter(function (x) { return x.n !== property; });
    if (values.length > 0) {
        state.r.push({ n: property, t: values.map(function (v) { return "\"" + v + "\""; }), o: op || "and", k: false, m: null });
    }
    SEMANTICSEARCH.setState(state);
};

/* The term GUID of a taxonomy token such as GP0|#<guid> or GPP|#<guid>. */
SEMANTICSEARCH.termId = function (value) {
    return value.indexOf("|#") < 0 ? value : value.substring(value.indexOf("|#") + 2);
};

/* Searches for the page's query (k), and for what is typed into the part's input field on its button. */
SEMANTICSEARCH.bindSearch = function ($, part, search) {
    part.find("input[type=submit]").click(function (e) {
        e.preventDefault();
        search(part.find("input[type=text]").val());
    });
    search($.url().param("k"));
};
