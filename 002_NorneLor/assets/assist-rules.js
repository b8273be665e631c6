// Assist panel rules: the choices the host accepts for a customer's settings, customer facts and
// country facts.
window.BLY_ASSIST_RULES = {
  industry: ["auto", "generic", "tuktuk", "nails"],
  phase: ["unmarked", "open", "waiting", "closed", "stop"],
  stage: ["auto", "s01", "s02", "s03", "s04", "s05", "s06", "s07", "s08", "s09", "s10"],
  customer: "country language company name position customer_type main_products purchase_products quantity purchase_cycle price_sensitivity quality_sensitivity delivery_sensitivity payment_preference decision_authority customer_grade historical_quotes historical_samples historical_orders recent_followup next_action".split(" "),
  country: "official_languages business_languages whatsapp_usage timezones workdays religions holidays communication etiquette payment_methods incoterms ports import_practices currency exchange_risk clearance credit_risk scams procurement_channels".split(" ")
};
